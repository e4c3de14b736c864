// Stands in for NDde's DdeClient: connects to the server registered under a service and topic on
// this machine and executes commands there, waiting for each acknowledgement.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace NDde.Client
{
    /// <summary>
    /// Finds the server's port by polling its port file for up to three seconds, connects over
    /// loopback TCP, sends the topic as the first line, then sends each command as one line and
    /// waits for an "OK" reply. In this stub, failures raise InvalidOperationException,
    /// TimeoutException or ArgumentException, unlike NDde, which raises DdeException.
    /// </summary>
    public class DdeClient
    {
        private string m_Service;
        private string m_Topic;
        private TcpClient m_Socket;
        private StreamReader m_Reader;
        private StreamWriter m_Writer;

        public DdeClient(string service, string topic)
        {
            m_Service = service;
            m_Topic = topic;
        }

        public bool IsConnected
        {
            get
            {
                return m_Socket != null && m_Socket.Connected;
            }
        }

        public void Connect()
        {
            string portFile = DdeChannel.PortFile(m_Service, m_Topic);
            // Mono's Process.WaitForInputIdle does not wait for a newly started server, so one that
            // is still starting gets a few seconds to register.
            for (int wait = 0; wait < 30 && !File.Exists(portFile); wait++)
            {
                System.Threading.Thread.Sleep(100);
            }
            if (!File.Exists(portFile))
            {
                throw new InvalidOperationException("The client failed to connect: no server for " + m_Service + "|" + m_Topic + ".");
            }
            int port = int.Parse(File.ReadAllText(portFile).Trim());
            TcpClient socket = new TcpClient();
            try
            {
                socket.Connect(IPAddress.Loopback, port);
                socket.ReceiveTimeout = 10000;
                NetworkStream stream = socket.GetStream();
                m_Reader = DdeChannel.Reader(stream);
                m_Writer = DdeChannel.Writer(stream);
                m_Socket = socket;
                Exchange(m_Topic);
            }
            catch (Exception e)
            {
                Disconnect();
                socket.Close();
                throw new InvalidOperationException("The client failed to connect to " + m_Service + "|" + m_Topic + ": " + e.Message, e);
            }
        }

        public void Execute(string command, int timeout)
        {
            if (!IsConnected)
            {
                throw new InvalidOperationException("The client is not connected.");
            }
            if (command.IndexOf('\n') >= 0 || command.IndexOf('\r') >= 0)
            {
                throw new ArgumentException("A command is one line.", "command");
            }
            m_Socket.ReceiveTimeout = timeout;
            try
            {
                Exchange(command);
            }
            catch (IOException e)
            {
                Disconnect();
                throw new TimeoutException("The client timed out executing " + command + ".", e);
            }
        }

        public void Disconnect()
        {
            if (m_Socket != null)
            {
                m_Socket.Close();
                m_Socket = null;
            }
            m_Reader = null;
            m_Writer = null;
        }

        private void Exchange(string line)
        {
            m_Writer.WriteLine(line);
            string ack = m_Reader.ReadLine();
            if (ack == null)
            {
                throw new IOException("The server closed the conversation.");
            }
            if (ack != DdeChannel.Ok)
            {
                throw new InvalidOperationException("The server refused " + line + ": " + ack);
            }
        }
    }
}

// Stands in for NDde's DdeServer, for the Insight viewer's stand-in: serves one service on
// loopback TCP, one port file a registered topic, and raises Execute for each command a client
// sends. The command is acknowledged once the handlers return ("ERR <reason>" if one throws).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace NDde.Server
{
    public class DdeExecuteEventArgs : DdeEventArgs
    {
        public DdeExecuteEventArgs(string topic, string command)
        {
            Topic = topic;
            Command = command;
        }

        public string Topic { get; private set; }

        public string Command { get; private set; }
    }

    public class DdeServer : IDisposable
    {
        private string m_Service;
        private object m_Lock = new object();
        private TcpListener m_Listener;
        private List<string> m_Topics = new List<string>();
        private List<TcpClient> m_Clients = new List<TcpClient>();

        public DdeServer(string service)
        {
            m_Service = service;
        }

        public event EventHandler<DdeExecuteEventArgs> Execute;

        public void Register(string topic)
        {
            lock (m_Lock)
            {
                if (m_Listener == null)
                {
                    // Port 0 lets the system choose a free port. The first Register opens the
                    // listener and later calls reuse it, so all topics share one port, whereas
                    // NDde's Register makes the service name known to DDE and opens no socket.
                    m_Listener = new TcpListener(IPAddress.Loopback, 0);
                    m_Listener.Start();
                    Thread accept = new Thread(Accept);
                    accept.IsBackground = true;
                    accept.Start(m_Listener);
                }
                m_Topics.Add(topic);
                int port = ((IPEndPoint)m_Listener.LocalEndpoint).Port;
                File.WriteAllText(DdeChannel.PortFile(m_Service, topic), port.ToString());
            }
        }

        public void Unregister()
        {
            lock (m_Lock)
            {
                foreach (string topic in m_Topics)
                {
                    File.Delete(DdeChannel.PortFile(m_Service, topic));
                }
                m_Topics.Clear();
                if (m_Listener != null)
                {
                    m_Listener.Stop();
                    m_Listener = null;
                }
                foreach (TcpClient client in m_Clients)
                {
                    client.Close();
                }
                m_Clients.Clear();
            }
        }

        public void Dispose()
        {
            Unregister();
        }

        private void Accept(object listener)
        {
            try
            {
                while (true)
                {
                    TcpClient client = ((TcpListener)listener).AcceptTcpClient();
                    lock (m_Lock)
                    {
                        m_Clients.Add(client);
                    }
                    Thread conversation = new Thread(Converse);
                    conversation.IsBackground = true;
                    conversation.Start(client);
                }
            }
            catch (Exception)
            {
                // The listener was stopped.
            }
        }

        private void Converse(object state)
        {
            TcpClient client = (TcpClient)state;
            try
            {
                NetworkStream stream = client.GetStream();
                StreamReader reader = DdeChannel.Reader(stream);
                StreamWriter writer = DdeChannel.Writer(stream);
                string topic = reader.ReadLine();
                lock (m_Lock)
                {
                    if (!m_Topics.Contains(topic))
                    {
                        writer.WriteLine("ERR no topic " + topic);
                        return;
                    }
                }
                writer.WriteLine(DdeChannel.Ok);
                string command;
                while ((command = reader.ReadLine()) != null)
                {
                    string ack = DdeChannel.Ok;
                    try
                    {
                        EventHandler<DdeExecuteEventArgs> handler = Execute;
                        if (handler != null)
                        {
                            handler(this, new DdeExecuteEventArgs(topic, command));
                        }
                    }
                    catch (Exception e)
                    {
                        ack = "ERR " + e.Message.Replace('\n', ' ').Replace('\r', ' ');
                    }
                    writer.WriteLine(ack);
                }
            }
            catch (Exception)
            {
                // The client went away or the server was unregistered.
            }
            finally
            {
                lock (m_Lock)
                {
                    m_Clients.Remove(client);
                }
                client.Close();
            }
        }
    }
}

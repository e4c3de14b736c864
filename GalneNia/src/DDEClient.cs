/*
 * Sends text commands over DDE to a viewer process whose topic is built from its process id,
 * opening a new connection for each command and closing it afterwards. The public methods each map
 * to one or two command strings, and file paths get their backslashes doubled and are quoted
 * before sending. The first failure sets a flag, and after that every command on this instance is
 * only logged, so a fresh instance is needed to reach a viewer again.
 */
using NDde.Client;
using System;

namespace GalneNia
{
    public class DDEClient
    {
        const string ServiceName = "TclEval";

        private string TopicName = "";

        const int Timeout = 10000;

        private bool m_Failed = false;

        public DDEClient(int pid)
        {
            // The topic is the fixed prefix followed by the decimal pid: pid 4120 gives the prefix
            // plus "4120", so each viewer process has its own topic.
            TopicName = "EvneFen" + pid.ToString();
        }

        private void Execute(String command)
        {
            Logger.GetInstance().LogInfo1("DDEClient.Execute - command=" + command);
            // The command is logged before this check, so dropped commands still show up in the
            // log.
            if (m_Failed)
            {
                return;
            }

            try
            {
                // If the server is not up, Connect throws. The failure is reported once, and later
                // commands to this viewer are dropped until a new viewer gets a new client.
                DdeClient _DdeClient = new DdeClient(ServiceName, TopicName);
                EventListener _EventListener = new EventListener();

                _DdeClient.Connect();
                if (_DdeClient.IsConnected)
                {
                    // Waits up to Timeout milliseconds (10 seconds), and any exception raised here
                    // or by Connect lands in the catch below.
                    _DdeClient.Execute(command, Timeout);
                }
                _DdeClient.Disconnect();
                _DdeClient = null;
                _EventListener = null;
            }
            catch (Exception e)
            {
                Logger.GetInstance().LogError("Error: Execute " + command + " failed: " + e.Message);
                m_Failed = true;
                Main.m_MainInstance.ShowMessageBox("Error communicating with Insight:" + e.Message, false);
            }
        }

        public void ReloadAndRaise()
        {
            Execute("ReloadAndRaise");
        }

        public void ResetApplication()
        {
            Execute("ResetApplication");
        }

        public void ReloadAtCompletion(String filename)
        {
            // Each backslash is doubled, so C:\a\b becomes C:\\a\\b, which lets the path survive
            // one layer of backslash escaping.
            filename = filename.Replace("\\", "\\\\");
            Execute("ReloadAtCompletion "+SolutionSettings.Quote(filename, false));
        }

        public void ReloadAndRaise(String filename)
        {
            filename = filename.Replace("\\", "\\\\");
            Execute("LoadNewAnnoFile " + SolutionSettings.Quote(filename, false));
        }

        public void ZoomToFit()
        {
            Execute("ZoomToFit");
        }

        /// <summary>
        /// true sends the two Show commands and false the two Hide commands, each over its own
        /// connection.
        /// </summary>
        public void ShowFileMenu(bool value)
        {
            if (value == true)
            {
                Execute("ShowTopMenus");
                Execute("ShowSummaryPanel");
            }
            else
            {
                Execute("HideTopMenus");
                Execute("HideSummaryPanel");
            }
        }

        public void StartMonitoring(String host, String port)
        {
            // host and port are appended as given, separated by single spaces.
            Execute("StartMonitoring " + host + " " + port);
        }

        public void StopMonitoring()
        {
            Execute("StopMonitoring");
        }
    }
}

/*
 * Provides a logger reached through a static instance, which the constructor sets. The debug level
 * is read from GALNENIA_DEBUG_LEVEL. Output goes either to a file named by GALNENIA_DEBUG_LOG,
 * which is deleted at startup, or to an Output window pane that Init creates. Each entry is
 * prefixed with the seconds elapsed since construction. File writes are serialized by a named
 * mutex, and a write failure switches logging off and shows a message box.
 */
using System;
using System.IO;
using EnvDTE;
using System.Windows.Forms;
using System.Threading;

namespace GalneNia
{
    class Logger
    {
        /// <summary>
        /// Levels are cumulative: a message is written when its level is at or below the configured
        /// level. So level 3 writes errors, warnings and LogInfo1 but not LogInfo2, while 0 or any
        /// negative value disables logging.
        /// </summary>
        public enum LEVEL
        {
            OFF = 0,
            LOG_ERRORS = 1,
            LOG_WARNINGS = 2,
            LOG_INFO1 = 3,
            LOG_INFO2 = 4
        }

        static private Logger m_LoggerInstance = null;
        /// <summary>
        /// The mutex is named, so writes are serialized across every thread and process that opens
        /// "LoggerMutex", not only within this instance.
        /// </summary>
        static private Mutex m_LoggerMutex = new Mutex(false, "LoggerMutex");
        private int m_DebugLevel;
        private string m_DebugLog;
        private OutputWindowPane m_LogWindowPane;
        static private System.Diagnostics.Stopwatch stopWatch = null;

        /// <summary>
        /// This returns null until the constructor has run; each later construction replaces the
        /// instance.
        /// </summary>
        public static Logger GetInstance()
        {
            return m_LoggerInstance;
        }

        /// <summary>
        /// Clearing the file path sends all later output to the Output window pane. Init creates
        /// that pane on the first call if the new level is above zero.
        /// </summary>
        public void SetDebugLevel(int debugLevel)
        {
            m_DebugLevel = debugLevel;
            m_DebugLog = null;
            if (m_LogWindowPane == null)
                Init();
        }

        /// <summary>
        /// Constructor. Initializes all member variables which cannot be initialized inline.
        /// </summary>
        public Logger()
        {
            m_LoggerInstance = this;

            // start the stopwatch, so that log entries can be marked with runtime
            stopWatch = new System.Diagnostics.Stopwatch();
            stopWatch.Start();

            // A value that does not parse as an integer leaves the level at 0, which turns logging
            // off. For example, "abc" gives 0, while "4" enables every level.
            string debugLevelStr = System.Environment.GetEnvironmentVariable("GALNENIA_DEBUG_LEVEL");
            if (debugLevelStr != null)
            {
                try
                {
                    m_DebugLevel = Convert.ToInt32(debugLevelStr);
                }
                catch
                {
                }
            }

            if (m_DebugLevel > 0)
            {
                // A non-empty path is made absolute, and an existing file is deleted so each
                // session starts a fresh log. If the delete fails, the path is dropped and output
                // can only go to the Output window pane.
                m_DebugLog = System.Environment.GetEnvironmentVariable("GALNENIA_DEBUG_LOG");
                if (m_DebugLog != null && m_DebugLog.Length > 0)
                {
                    m_DebugLog = Path.GetFullPath(m_DebugLog);
                    if (File.Exists(m_DebugLog))
                    {
                        try
                        {
                            File.Delete(m_DebugLog);
                        }
                        catch (Exception ex)
                        {
                            Main.m_MainInstance.ShowMessageBox("Error: " + ex.Message + "\nCheck GALNENIA_DEBUG_LOG setting.");
                            m_DebugLog = null;
                        }
                    }
                }
            }
        }

        public String elapsedTime()
        {
            // This is seconds since construction: elapsed ticks divided by ticks per second,
            // formatted with three decimals. For example, 1.23456 s gives "1.235".
            double t = ((double)stopWatch.ElapsedTicks / System.Diagnostics.Stopwatch.Frequency);
            return String.Format("{0:F3}",t);
        }

        /// <summary>
        /// Init does nothing while logging is off or a file path is set. If the Output window
        /// lookup throws, the pane stays null and window logging stays silent. Otherwise the named
        /// pane is reused, or created when the lookup throws.
        /// </summary>
        public void Init()
        {
            if (m_DebugLevel <= 0)
                return;

            //
            // If the log does not go to the display, we don't need to initialize the output window
            //
            if (m_DebugLog != null && m_DebugLog.Length > 0)
                return;

            OutputWindow outputWindow;
            try
            {
                outputWindow = (OutputWindow)Main.m_MainInstance.GetDTE().Windows.Item(EnvDTE.Constants.vsWindowKindOutput).Object;
            }
            catch (System.ArgumentException)
            {
                return;
            }

            try
            {
                m_LogWindowPane = outputWindow.OutputWindowPanes.Item("Build Acceleration Debug Log");
            }
            catch (System.ArgumentException)
            {
                m_LogWindowPane = outputWindow.OutputWindowPanes.Add("Build Acceleration Debug Log");
            }
        }

        public void LogError(string message)
        {
            LogEvent(message, (int)LEVEL.LOG_ERRORS);
        }

        public void LogWarning(string message)
        {
            LogEvent(message, (int)LEVEL.LOG_WARNINGS);
        }

        public void LogInfo1(string message)
        {
            LogEvent(message, (int)LEVEL.LOG_INFO1);
        }

        public void LogInfo2(string message)
        {
            LogEvent(message, (int)LEVEL.LOG_INFO2);
        }

        private void LogEvent(string message, int level)
        {
            if (m_DebugLevel < 1)
                return;

            if (level <= m_DebugLevel)
            {
                if (m_DebugLog != null && m_DebugLog.Length > 0)
                {
                    string msg = "";
                    // The whole open, append and close cycle runs under the mutex, and the file is
                    // reopened for every entry.
                    m_LoggerMutex.WaitOne();
                    try
                    {
                        using (StreamWriter sw = new StreamWriter(m_DebugLog, true))
                        if (sw != null)
                        {
                            message = elapsedTime() + ": " + message;
                            sw.WriteLine(message);
                            sw.Close();
                        }
                        else
                        {
                            msg = "Error: Unable to open " + m_DebugLog;
                        }
                    }
                    catch (Exception ex)
                    {
                        msg = "Error: " + ex.Message + "\nCheck GALNENIA_DEBUG_LOG setting.";
                    }
                    // The release sits after the catch, so a failed write still frees the mutex;
                    // any error box is shown only after the release.
                    m_LoggerMutex.ReleaseMutex();
                    if (msg.Length > 0)
                    {
                        // Dropping the level to 0 disables all later logging, so a bad path is
                        // reported once rather than on every call.
                        m_DebugLevel = 0;
                        Main.m_MainInstance.ShowMessageBox(msg);
                    }
                }
                else
                {
                    // While the pane is null, for example before Init has run, window output is
                    // skipped without error.
                    if (m_LogWindowPane != null)
                        m_LogWindowPane.OutputString(elapsedTime() + ": " + message + System.Environment.NewLine);
                }
            }
        }

        public int GetDebugLevel()
        {
            return m_DebugLevel;
        }

        public void Show()
        {
            if (m_LogWindowPane != null)
                m_LogWindowPane.Activate();
        }
    }
}

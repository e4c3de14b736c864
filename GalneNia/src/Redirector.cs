/*
 * Runs a build as a child process and feeds its output into the IDE. LaunchProcess writes a batch
 * file, starts a spawner executable with it and attaches handlers. OutputDataHandler and
 * ErrorDataHandler then receive each redirected line on event threads and pass text through the
 * buffered OutputString; standard output also goes through ParseOutputForErrors, which turns
 * recognised lines into error-list entries. When the process exits, ProcessExit prints the error
 * and warning summary, may start the debugger and calls ProcessCleanup. All state is static, so
 * every Redirector instance shares one process, one output buffer and one State.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using System.Text;

namespace GalneNia
{
    public class Redirector
    {
        /// <summary>
        /// Holds the errors and warnings of the current build: cleared in LaunchProcess before the
        /// process starts, filled by ParseOutputForErrors, and finalized and counted in
        /// ProcessExit.
        /// </summary>
        static ErrorManager m_ErrorHandler = new ErrorManager();
        /// <summary>
        /// Non-null from LaunchProcess until ProcessCleanup; while it is set, LaunchProcess refuses
        /// a second build, and both data handlers drop their lines once it is null.
        /// </summary>
        static Process m_Process = null;
        static Stopwatch stopWatch = null;
        static bool mRunDebugger = false;
        /// <summary>
        /// Text waiting to be written to the output pane; it grows in OutputString and is emptied
        /// on each flush.
        /// </summary>
        static string mOutputBuffer = "";
        /// <summary>
        /// Measures the time since the last flush; it is created in LaunchProcess, which must
        /// happen before any OutputString call.
        /// </summary>
        static Stopwatch mOutputTimer = null;
        /// <summary>
        /// Running total of the Stopwatch ticks spent inside OutputDataHandler for the current
        /// build; reset to zero in LaunchProcess.
        /// </summary>
        static long mElapsed = 0;
        /// <summary>
        /// Set by ErrorDataHandler when the cancel marker line arrives; ProcessExit then reports
        /// the cancellation.
        /// </summary>
        static bool mBuildCancelled = false;
        private static string m_BatchFile;
        /// <summary>
        /// Buffer length in characters above which OutputString flushes without waiting for the
        /// timer.
        /// </summary>
        private const int BUFFER_SIZE = 4096;

        /// <summary>
        /// Acts only when Exiting is true and a process exists; it gives the process 10 seconds to
        /// end on its own before stopping the reads and killing it.
        /// </summary>
        public void KillProcess(bool Exiting)
        {
            Logger.GetInstance().LogInfo1("Redirector.KillProcess - ENTER");
            if (m_Process != null)
            {
                if (Exiting)
                {
                    if (!m_Process.WaitForExit(10 * 1000))
                    {
                        Logger.GetInstance().LogError("Unable to stop process...Killing it");

                        // Asynchronous reads are cancelled before Kill so that the handlers
                        // receive no more lines from a dying process.
                        m_Process.CancelErrorRead();
                        m_Process.CancelOutputRead();
                        m_Process.Kill();
                        m_Process.Close();
                    }
                    ProcessCleanup();
                }
            }
            Logger.GetInstance().LogInfo1("Redirector.KillProcess - EXIT");
        }

        /// <summary>
        /// Handler for Process.Exited; EnableRaisingEvents in LaunchProcess is what makes it fire.
        /// </summary>
        public static void ProcessExit(Object sender, EventArgs e)
        {
            Logger.GetInstance().LogInfo1("Redirector.ProcessExit - ENTER");
            // Returns at once when there is no process, for example if cleanup has already run.
            if (m_Process == null)
                return;
            Main.m_MainInstance.GetOutputWindowPane();
            // Called before the counts are read so that the summary and task-list decision use the
            // final totals.
            m_ErrorHandler.Final();

            Stopwatch stopWatch = new Stopwatch();
            stopWatch.Start();
            // Waits up to 10 seconds more; the elapsed time is measured from just before this wait
            // and logged with three decimals, e.g. 0.125 s logs "Waited 0.125s".
            if (!m_Process.WaitForExit(10 * 1000))
            {
                OutputString("Warning: process did not exit after 10 seconds", true);
            }

            double t = (double)stopWatch.ElapsedTicks / Stopwatch.Frequency;
            string s = string.Format("{0:F3}", t);
            Logger.GetInstance().LogInfo1("Waited " + s + "s for the process to stop.");

            // The task list opens only when errors exist and the IDE option ShowTaskListAfterBuild
            // under Environment/ProjectsAndSolution is true.
            if (m_ErrorHandler.GetErrorCount() > 0)
            {
                bool show_task_list = (bool)(Main.m_MainInstance.GetDTE().Properties["Environment", "ProjectsAndSolution"].Item("ShowTaskListAfterBuild").Value);
                if (show_task_list)
                    m_ErrorHandler.Show();
            }
            if (mBuildCancelled)
            {
                OutputString("Build has been canceled." + Environment.NewLine);
            }
            // Flushed so the summary appears at once, e.g. "2 error(s), 1 warning(s)".
            OutputString(m_ErrorHandler.GetErrorCount() + " error(s), " + m_ErrorHandler.GetWarningCount() + " warning(s)" + Environment.NewLine, true);
            // Cleanup runs before the debugger and the reload, so State is idle and m_Process null
            // when they run.
            ProcessCleanup();

            OutputString("", true);
            if (mRunDebugger)
            {
                // Short-circuit: with zero errors the debugger starts without a question; only
                // when errors exist is the query box shown, and a Yes still starts it.
                if (m_ErrorHandler.GetErrorCount() == 0 || Main.m_MainInstance.ShowQueryBox("Query004", true, MessageBoxButtons.YesNo) == DialogResult.Yes)
                {
                    Main.m_MainInstance.RunDebugger();
                }
            }
            if (Main.m_MainInstance.m_DDClient != null)
            {
                Main.m_MainInstance.ReloadAnno();
            }
            // Only when the EC_AUTOIT environment variable is set at all does a blocking message
            // box announce completion.
            if (Environment.GetEnvironmentVariable("EC_AUTOIT") != null)
            {
                MessageBox.Show("The build has completed", "GalneNia AutoIT", MessageBoxButtons.OK);
            }

            Logger.GetInstance().LogInfo1("Redirector.ProcessExit - EXIT");
        }

        enum error_category
        {
            none,
            error,
            fatal,
            warning
        };

        /// <summary>
        /// A build moves from idle to running after a successful Start, and through closing back to
        /// idle in ProcessCleanup.
        /// </summary>
        public enum process_state
        {
            idle,
            running,
            closing
        }

        public static process_state State = process_state.idle; 

        /// <summary>
        /// Requires m_Process to be non-null. State is set to closing before UpdateMenuItems so
        /// that the menu refresh sees a build that is ending, then it returns to idle and the
        /// process handle is released.
        /// </summary>
        private static void ProcessCleanup()
        {
            Logger.GetInstance().LogInfo1("Redirector.ProcessCleanup - ENTER");
            State = process_state.closing;
            Main.m_MainInstance.UpdateMenuItems();

            State = process_state.idle;
            m_Process.Close();
            m_Process = null;
            Logger.GetInstance().LogInfo1("Redirector.ProcessCleanup - EXIT");
        }

        /// <summary>
        /// Each line of data is matched in a fixed order: "ERROR EC", then "WARNING EC", then the
        /// first of ": error ", ": fatal error " and ": warning ". A line that matches none of them
        /// adds nothing.
        /// </summary>
        private static void ParseOutputForErrors(string data)
        {
            Logger.GetInstance().LogInfo2("Redirector.ParseOutputForErrors - ENTER");

            string[] lines = data.Split('\n');
            foreach (string line in lines)
            {
                int i = line.IndexOf("ERROR EC");
                if (i >= 0)
                {
                    // "ERROR EC".Length - 2 is 6, so the text kept starts at "EC": for "xx ERROR
                    // EC1234: msg", i is 3 and the substring from 9 is "EC1234: msg".
                    m_ErrorHandler.WriteVisualStudioErrorList(ErrorManager.MessageCategory.Error, line.Substring(i + "ERROR EC".Length - 2), "", 1, 1, "");
                }
                else
                {
                    i = line.IndexOf("WARNING EC");
                    if (i >= 0)
                    {
                        m_ErrorHandler.WriteVisualStudioErrorList(ErrorManager.MessageCategory.Warning, line.Substring(i + "WARNING EC".Length - 2), "", 1, 1, "");
                    }
                    else
                    {
                        string[] tokens = { ": error ", ": fatal error ", ": warning " };

                        int k;
                        int code_loc = 0;
                        // Stops at the first token found; if none is found, k ends equal to
                        // tokens.Length and code_loc is -1.
                        for (k = 0; k < tokens.Length; k++)
                        {
                            code_loc = line.IndexOf(tokens[k]);
                            if (code_loc >= 0)
                            {
                                break;
                            }
                        }

                        if (k != tokens.Length)
                        {
                            int line_nr = 1;
                            int line_pos = 1;

                            // Everything before the token is taken as the file part, e.g.
                            // "1>src\foo.cpp(12,5)" from "1>src\foo.cpp(12,5): error C2143: syntax
                            // error".
                            string filename = line.Substring(0, code_loc);
                            if (filename.Length > 0) // look for (line,pos)
                            {
                                int loc = filename.IndexOf('(');
                                if (loc >= 0)
                                {
                                    int end = filename.IndexOf(')', loc + 1);
                                    if (end >= 0)
                                    {
                                        try
                                        {
                                            // The text inside the parentheses gives the line and
                                            // the optional column: "(12,5)" yields 12 and 5, "(7)"
                                            // yields 7 with column 1.
                                            string[] line_loc = filename.Substring(loc + 1, end - loc - 1).Split(',');
                                            if (line_loc.GetLength(0) > 0)
                                            {
                                                line_nr = System.Convert.ToInt32(line_loc[0]);

                                                if (line_loc.GetLength(0) > 1)
                                                {
                                                    line_pos = System.Convert.ToInt32(line_loc[1]);
                                                }
                                            }
                                        }
                                        catch (Exception)
                                        {
                                            // Text inside the parentheses that is not numeric,
                                            // such as "(abc)", sets both values to 0 instead of
                                            // the default 1; the file name is still cut at '('.
                                            line_nr = 0;
                                            line_pos = 0;
                                        }

                                        filename = filename.Substring(0, loc);
                                    }
                                }

                                // skip project dir if included  
                                loc = filename.IndexOf('>');
                                // Parentheses are parsed first, then a prefix up to '>' is
                                // dropped, so "1>src\foo.cpp(12,5)" becomes "src\foo.cpp".
                                if (loc >= 0)
                                {
                                    filename = filename.Substring(loc + 1);
                                }

                                filename = filename.Trim();
                            }

                            // The text from the token onwards loses its leading and trailing
                            // spaces and colons: ": error C2143: syntax error" becomes "error
                            // C2143: syntax error".
                            string type = line.Substring(code_loc);
                            type = type.Trim(new char[] { ' ', ':' });

                            string error_code = ""; // e.g. C2143
                            // Only a bracketed part is taken as the code: "warning X: y
                            // [a.csproj]" gives error_code "a.csproj" and type "warning X: y ".
                            int bloc = type.IndexOf('[');
                            if (bloc >= 0)
                            {
                                int beloc = type.IndexOf(']', bloc + 1);
                                if (beloc >= 0)
                                {
                                    error_code = type.Substring(bloc + 1, beloc - bloc - 1);
                                }
                                else
                                {
                                    error_code = type.Substring(bloc + 1);
                                }
                                // even though can appear after the code, strip off [..]
                                type = type.Substring(0, bloc);
                            }

                            // LINK has no source file in message so we'll use build output file as tag.
                            if (filename.Trim() == "LINK")
                            {
                                // The solution file name minus its last extension, e.g.
                                // "C:\s\App.sln" gives "C:\s\App".
                                filename = Main.m_MainInstance.GetDTE().Solution.FileName;
                                int eloc = filename.LastIndexOf('.');
                                if (eloc >= 0)
                                {
                                    filename = filename.Substring(0, eloc);
                                }
                            }
                            // k is 0 or 1 for ": error " and ": fatal error ", which both become
                            // errors; ": warning " becomes a warning.
                            m_ErrorHandler.WriteVisualStudioErrorList((k < 2) ? ErrorManager.MessageCategory.Error : ErrorManager.MessageCategory.Warning,
                                                                        type, filename, line_nr, line_pos, error_code);
                        }
                    }
                }
            }
            Logger.GetInstance().LogInfo2("Redirector.ParseOutputForErrors - EXIT");
        }

        /// <summary>
        /// Runs on an event thread for each line of standard output; a null Data line is skipped as
        /// well.
        /// </summary>
        static void OutputDataHandler(Object sendingProcess, DataReceivedEventArgs outLine)
        {
            Logger.GetInstance().LogInfo1("Redirector.OutputDataHandler - ENTER");
            if (m_Process == null || outLine.Data == null)
                return;

            Stopwatch stopWatch = new Stopwatch();
            stopWatch.Start();

            if (outLine.Data.Trim().Length > 0)
            {
                Main main = Main.m_MainInstance;
                // Known noise lines are neither echoed, logged nor parsed: the batch-interrupt
                // prompt, that exact NMAKE return-code line, "Stop.", and the finished and
                // interrupted build lines.
                if (main != null && !outLine.Data.StartsWith("Terminate batch job (Y/N)?")
                        && !(outLine.Data == "NMAKE : fatal error U1077: '' : return code '0x2'")
                        && !(outLine.Data == "Stop.")
                        && !outLine.Data.StartsWith("Finished build:")
                        && !outLine.Data.StartsWith("Interrupted build:"))
                {
                    Logger.GetInstance().LogInfo1(outLine.Data);
                    OutputString(outLine.Data + Environment.NewLine);
                    ParseOutputForErrors(outLine.Data);

                    // Only the first parsable ID is kept, since LaunchProcess resets the ID to 0;
                    // if a conversion fails, the ID stays 0 and a later line may still set it.
                    if (main.GetBuildID() == 0)
                    {
                        int loc = outLine.Data.IndexOf("Starting build:");
                        if (loc >= 0)
                        {
                            // 15 is the length of "Starting build:", so "Starting build: 42"
                            // leaves " 42", which Convert.ToInt32 accepts with its leading space.
                            string buildId = outLine.Data.Substring(loc + 15);
                            try
                            {
                                main.SetBuildID(System.Convert.ToInt32(buildId));
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }
                }
            }
            stopWatch.Stop();
            mElapsed += stopWatch.ElapsedTicks;
            Logger.GetInstance().LogInfo1("Redirector.OutputDataHandler - EXIT");
        }

        /// <summary>
        /// Synchronized because the output and error handlers run on separate event threads and
        /// both append to the shared buffer.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        private static void OutputString(string line, bool flush = false)
        {
            EnvDTE.OutputWindowPane owp = Main.m_MainInstance.GetOutputWindowPane();
            mOutputBuffer += line;
            // A line starting with "Starting build" is flushed at once, so the start of a build
            // shows without delay.
            if (line.StartsWith("Starting build"))
                flush = true;
            // Flushes on request, or when more than 5 seconds have passed since the last flush, or
            // when the buffer exceeds 4096 characters; the time is only checked when a new line
            // arrives.
            if (flush ||
                mOutputTimer.ElapsedTicks > Stopwatch.Frequency * 5 ||
                mOutputBuffer.Length > BUFFER_SIZE)
            {
                owp.OutputString(mOutputBuffer);
                mOutputBuffer = "";
                mOutputTimer.Reset();
                mOutputTimer.Start();
            }
        }

        /// <summary>
        /// Standard-error lines are echoed but never parsed for errors.
        /// </summary>
        static void ErrorDataHandler(Object sendingProcess,
            DataReceivedEventArgs outLine)
        {
            Logger.GetInstance().LogInfo1("Redirector.ErrorDataHandler - ENTER");
            if (m_Process == null)
                return;

            if (String.IsNullOrEmpty(outLine.Data))
                return;

            if (outLine.Data.Trim().Length > 0)
            {
                // This marker line is not shown; it only flags the build as cancelled for the
                // summary in ProcessExit.
                if (outLine.Data.StartsWith("WARNING EC1166:"))
                {
                    mBuildCancelled = true;
                    return;
                }
                OutputString(outLine.Data + System.Environment.NewLine);
                Logger.GetInstance().LogInfo1("Error: [Redirector]" + outLine.Data);
            }
            Logger.GetInstance().LogInfo1("Redirector.ErrorDataHandler - EXIT");
        }

        /// <summary>
        /// Only one build runs at a time: a second call while m_Process is set shows a warning and
        /// returns. Flags and timers are reset after that check, so the running build keeps its own.
        /// </summary>
        public void LaunchProcess(string cwd, string cmd, string env, bool run_debugger, IntPtr eventHandle)
        {
            Logger.GetInstance().LogInfo1("Redirector.LaunchProcess - ENTER");
            if (m_Process != null)
            {
                Main.m_MainInstance.ShowMessageBox("Warning007", true);
                return;
            }
            mRunDebugger = run_debugger;
            mBuildCancelled = false;
            Main.m_MainInstance.SetBuildID(0);
            // These resets follow the busy check, so a refused call leaves the running build's
            // flags and timers untouched.
            stopWatch = new Stopwatch();
            stopWatch.Start();
            mOutputTimer = new Stopwatch();
            mOutputTimer.Start();
            mElapsed = 0;

           GalneNia.SolutionSettings settings = Main.m_MainInstance.GetSolutionSettings();
             
            // In unit-testing mode the command is written to the pane and nothing is started, so
            // m_Process stays null.
            if (Main.m_MainInstance.getUnitTesting())
            {
                Main.m_MainInstance.GetOutputWindowPane().OutputString(cmd);
                return;

            }

            try
            {

                var spawnFileName = CommandHandler.InPath("ecspawn.exe");
                // An empty result or a path that does not exist stops the launch before m_Process
                // is created.
                if ((spawnFileName.Length==0) || (!File.Exists(spawnFileName)))
                {
                    Main.m_MainInstance.ShowMessageBox(String.Format(Main.m_MainInstance.GetString("Warning008"), "ECSpawn.exe"), false);
                    return;
                }

                m_Process = new Process(); // sets to null after running
                m_Process.StartInfo.FileName = spawnFileName;
                string ehVal = System.Convert.ToString(eventHandle);
                // The batch file lives beside the solution settings' base name with an "_ec.bat"
                // suffix and is overwritten on each launch.
                m_BatchFile = SolutionSettings.GetBaseName() + "_ec.bat";
                StreamWriter batch = new StreamWriter(m_BatchFile, false, System.Text.Encoding.Default);
                if (batch != null)
                {
                    try
                    {
                        Main.AddText(batch, "@echo off" + System.Environment.NewLine);
                        Main.AddText(batch, System.Environment.NewLine);

                        Main.AddText(batch, "rem Setup Environment" + System.Environment.NewLine);
                        Main.AddText(batch, "Set ELECTRIFY_EXPAND_INLINE_FILES=false" + System.Environment.NewLine);
                        Main.AddText(batch, "Set UseSharedCompilation=false" + System.Environment.NewLine);
                        // Lines are written in order: echo off, fixed environment settings, the
                        // optional line for the virtualized toolchain, the caller's env text, a
                        // change into the solution directory, and cmd last.
                        if (settings.VirtualizeToolchain) { 
                            Main.AddText(batch, "Set _MSPDBSRV_=-shutdowntime 0" + System.Environment.NewLine);
                        }

                        Main.AddText(batch, env + System.Environment.NewLine);
                        Main.AddText(batch, "rem CD into solution directory" + System.Environment.NewLine);
                        string sol = Main.m_MainInstance.GetDTE().Solution.FullName;
                        // The solution directory is the full path up to its last backslash, e.g.
                        // "C:\work\App.sln" gives "cd /D C:\work".
                        int loc = sol.LastIndexOf('\\');
                        if (loc >= 0)
                        {
                            sol = sol.Substring(0, loc);
                        }
                        Main.AddText(batch, System.Environment.NewLine);
                        Main.AddText(batch, "cd /D " + sol + System.Environment.NewLine);

                        Main.AddText(batch, "rem Call electrify" + System.Environment.NewLine);
                        Main.AddText(batch, cmd);

                    }
                    catch (IOException e)
                    {
                        Logger.GetInstance().LogError("Launcher.GetVSEnvironment: File Error:" + e.Message);
                        // An incomplete batch file is not launched.
                        batch.Close();
                        // The rethrown exception reaches the outer catch, which reports it and
                        // clears m_Process.
                        throw;
                    }
                }
                batch.Close();
                Logger.GetInstance().LogInfo1("Created launcher file");

                // The spawner receives the event handle as a decimal number, followed by the
                // quoted batch path.
                m_Process.StartInfo.Arguments = ehVal + " \"" + m_BatchFile + "\"";
                m_Process.StartInfo.ErrorDialog = false;
                m_Process.StartInfo.UseShellExecute = false;
                // Both output streams must be redirected, with UseShellExecute false, for
                // BeginOutputReadLine and BeginErrorReadLine to work.
                m_Process.StartInfo.RedirectStandardError = true;
                m_Process.StartInfo.RedirectStandardInput = true;
                m_Process.StartInfo.RedirectStandardOutput = true;
                m_Process.StartInfo.WorkingDirectory = cwd;
                m_Process.StartInfo.CreateNoWindow = true;
                m_Process.EnableRaisingEvents = true;
                m_ErrorHandler.ClearErrorList();
                // The handlers are attached before Start so that no early output or exit event is
                // missed.
                m_Process.OutputDataReceived += new DataReceivedEventHandler(OutputDataHandler);
                m_Process.ErrorDataReceived += new DataReceivedEventHandler(ErrorDataHandler);
                m_Process.Exited += new EventHandler(ProcessExit);

                Logger.GetInstance().LogInfo1("Starting process");
                if (m_Process.Start())
                {
                    m_Process.BeginOutputReadLine();
                    m_Process.BeginErrorReadLine();
                    State = process_state.running;
                }
                else
                {
                    Logger.GetInstance().LogInfo1("Warning: Failed to run ecspawn.exe");
                    State = process_state.idle;
                    // When Start fails, m_Process is cleared so later launches are not refused as
                    // busy.
                    m_Process = null;
                }
                Main.m_MainInstance.GetCommands().EnableControls();
            }
            catch (Exception e)
            {
                Main.m_MainInstance.Output("Error [LaunchProcess]: " + e.Message);
                // Nothing runs, so later builds must not be refused as already running.
                m_Process = null;
                return;
            }
            Logger.GetInstance().LogInfo1("Redirector.LaunchProcess - EXIT");
        }

        /// <summary>
        /// True only while a process exists and State is running; during closing it already returns
        /// false.
        /// </summary>
        public bool InProgress()
        {
            bool inProgress = m_Process != null;
            Logger.GetInstance().LogInfo2("Redirector.InProgress: InProgress=" + (inProgress ? "True" : "False"));
            return inProgress && State == process_state.running;
        }

        /// <summary>
        /// Logs the current State and reports idle only for process_state.idle, so closing counts
        /// as busy.
        /// </summary>
        public bool IsIdle()
        {
            Logger.GetInstance().LogInfo1("Redirector::IsIdle");

            switch (State)
            {
                case process_state.closing:
                    Logger.GetInstance().LogInfo1("State is CLOSING");
                    break;

                case process_state.running:
                    Logger.GetInstance().LogInfo1("State is RUNNING");
                    break;

                case process_state.idle:
                    Logger.GetInstance().LogInfo1("State is IDLE");
                    break;

                default:
                    Logger.GetInstance().LogInfo1("State is UNKNOWN");
                    break;
            }

            return State == process_state.idle;
        }

    }

}

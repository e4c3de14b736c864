/*
 * Feeds diagnostics into the Visual Studio Error List through an ErrorListProvider built on the
 * DTE's service provider. The constructor suspends refresh of the list. WriteVisualStudioErrorList
 * then adds one ErrorTask per distinct message, using a key made from its fields so that repeats
 * are skipped, and counts errors and warnings. Final resumes refresh so that the batch appears.
 * ClearErrorList resets the tasks, the key map and both counts together. Each task opens its file
 * at its position when the user navigates to it, and tasks whose text holds a URL also get a help
 * handler that opens the first URL found.
 */
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace GalneNia
{
    internal class ErrorManager : IDisposable
    {
        public enum MessageCategory
        {
            Error,
            Warning,
            Information
        }

        /// <summary>
        /// Matches a listed scheme, a colon, one or more runs of "//" or two backslashes, and then
        /// URL-like characters; ContainsLink and TaskHelp both use this pattern.
        /// </summary>
        private const string hyperlinkStr = "((https?|ftp|gopher|telnet|file|notes|ms-help):((//)|(\\\\\\\\))+[\\w\\d:#@%/;$()~_?\\+-=\\\\\\.&]*)";

        System.IServiceProvider serviceProvider = null;
        IVsSolution sol = null;
        ErrorListProvider m_ErrorListProvider;
        /// <summary>
        /// Keys are the strings built in WriteVisualStudioErrorList. A key found here means the
        /// same message is already listed in the provider.
        /// </summary>
        Dictionary<String, Task> m_TaskMap = new Dictionary<string, Task>();

        public ErrorManager()
        {
            serviceProvider = new ServiceProvider(
                Main.m_MainInstance.GetDTE() as Microsoft.VisualStudio.OLE.Interop.IServiceProvider);
            sol = serviceProvider.GetService(typeof(SVsSolution)) as IVsSolution;

            m_ErrorListProvider = new ErrorListProvider(serviceProvider);
            m_ErrorListProvider.ProviderName = "ObteTec Error List Provider";
            m_ErrorListProvider.ProviderGuid = new Guid("1BB627D5-0EA7-4612-BB37-F0A31B59D082");
            // Refresh stays suspended until Final, so tasks added in between are shown as one
            // batch.
            m_ErrorListProvider.SuspendRefresh();
        }

        /// <summary>
        /// Counts only tasks that were actually added, so skipped duplicates are not counted.
        /// </summary>
        private int m_ErrorCount = 0;
        public int GetErrorCount()
        {
            return m_ErrorCount;
        }

        public void Dispose()
        {
            m_ErrorListProvider.Dispose();
        }

        private int m_WarningCount = 0;
        public int GetWarningCount()
        {
            return m_WarningCount;
        }

        public void ClearErrorList()
        {
            Logger.GetInstance().LogInfo1("ErrorManager.ClearErrorList - ENTER");
            // The map and the provider's tasks are cleared together. Clearing only the map would
            // let the same message be listed twice; clearing only the tasks would make repeats be
            // skipped while nothing is shown.
            m_TaskMap.Clear();
            m_ErrorListProvider.Tasks.Clear();
            m_ErrorCount = 0;
            m_WarningCount = 0;
            Logger.GetInstance().LogInfo1("ErrorManager.ClearErrorList - EXIT");
        }

        public void Show()
        {
            m_ErrorListProvider.Show();
        }

        public void Final()
        {
            m_ErrorListProvider.ResumeRefresh();
        }

        public void WriteVisualStudioErrorList(MessageCategory category, String text, String path, int line, int column, String project)
        {
            Logger.GetInstance().LogInfo2("Redirector.WriteVisualStudioErrorList - ENTER");

            String key = ((category == MessageCategory.Error) ? "High" : "Normal") +
                "," + text + "," + path + "," + line + "," + column + "," + project + ".";
            if (m_TaskMap.ContainsKey(key))
            {
                return;
            }

            TaskPriority Priority = ((category == MessageCategory.Error) ? TaskPriority.High : TaskPriority.Normal);
            // Information messages are listed as warnings, because only Error maps to the error
            // category.
            TaskErrorCategory Severity = ((category == MessageCategory.Error) 
                ? TaskErrorCategory.Error : TaskErrorCategory.Warning);

            Main.m_MainInstance.GetOutputWindowPane();
            Microsoft.VisualStudio.Shell.Interop.IVsHierarchy pHierarchy = null;
            try
            {
                // Any exception is swallowed, and the task is still added with whatever hierarchy
                // came back, which may be null.
                sol.GetProjectOfUniqueName(project, out pHierarchy);
            }
            catch (Exception)
            {

            }

            ErrorTask err = new ErrorTask();
            err.Document = path;
            err.Line = line - 1;
            err.Column = column - 1;
            err.Text = text;
            err.Priority = Priority;
            err.ErrorCategory = Severity;
            err.Category = TaskCategory.BuildCompile;
            err.HierarchyItem = pHierarchy;

            err.Navigate += new EventHandler(NavigateTo);

            // check to see if it has a link
            if (ContainsLink(text))
            {
                err.Help += new EventHandler(TaskHelp);
            }

            m_TaskMap[key] = err;

            m_ErrorListProvider.Tasks.Add(err);
            // Severity can only be Error or Warning, since it comes from the conditional above.
            switch (Severity)
            {
                case TaskErrorCategory.Error:
                    m_ErrorCount++;
                    break;
                case TaskErrorCategory.Warning:
                    m_WarningCount++;
                    break;
                default:
                    break;
            }
            Logger.GetInstance().LogInfo2("Redirector.WriteVisualStudioErrorList - EXIT");
        }

        private void NavigateTo(object sender, EventArgs arguments)
        {
            Logger.GetInstance().LogInfo2("Main.NavigateTo - ENTER");
            Task task = sender as Task;
            if (task == null)
            {
                // Raised when the handler fires for a sender that is not a Task.
                throw new ArgumentException("sender");
            }

            // Do not honor the navigation for build summary information.
            if (String.IsNullOrEmpty(task.Document))
            {
                return;
            }

            // Opens the task's document through its project, gets the frame's document data,
            // resolves it to a text buffer, and asks the text manager to move to the task's line
            // and column.
            System.IServiceProvider serviceProvider = new ServiceProvider(
                Main.m_MainInstance.GetDTE() as Microsoft.VisualStudio.OLE.Interop.IServiceProvider);
            IVsUIShellOpenDocument openDoc = serviceProvider.GetService(
                typeof(IVsUIShellOpenDocument)) as IVsUIShellOpenDocument;
            if (openDoc == null)
            {
                return;
            }

            IVsWindowFrame frame;
            Microsoft.VisualStudio.OLE.Interop.IServiceProvider ppSP;
            IVsUIHierarchy uiHierarchy;
            uint itemID;
            Guid logicalView = VSConstants.LOGVIEWID_Code;
            // Navigation gives up silently if opening fails or no frame is returned.
            if (ErrorHandler.Failed(openDoc.OpenDocumentViaProject(task.Document, ref logicalView,
                out ppSP, out uiHierarchy, out itemID, out frame)) || frame == null)
            {
                return;
            }

            object docData;
            frame.GetProperty((int)__VSFPROPID.VSFPROPID_DocData, out docData);

            // Get the VsTextBuffer
            VsTextBuffer buffer = docData as VsTextBuffer;
            // The document data may be the buffer itself, or an IVsTextBufferProvider that hands
            // one out through GetTextBuffer.
            if (buffer == null) {
                IVsTextBufferProvider bufferProvider = docData as IVsTextBufferProvider;

                if (bufferProvider != null)
                {
                    IVsTextLines lines;
                    // A failing HRESULT becomes an exception that leaves this handler.
                    ErrorHandler.ThrowOnFailure(bufferProvider.GetTextBuffer(out lines));
                    buffer = lines as VsTextBuffer;
                    if (buffer == null)
                    {
                        return;
                    }
                }
            }

            IVsTextManager mgr= serviceProvider.GetService(
                typeof(VsTextManagerClass)) as IVsTextManager;
            if (mgr == null)
            {
                return;
            }

            // The same line and column are given as both start and end, so the caret lands there
            // with nothing selected.
            mgr.NavigateToLineAndColumn(buffer, ref logicalView, task.Line, task.Column, 
                task.Line, task.Column);
            Logger.GetInstance().LogInfo2("Main.NavigateTo - EXIT");
        }

        private static bool ContainsLink(string text)
        {
            Logger.GetInstance().LogInfo2("Main.ContainsLink - ENTER");
            if (text == null)
            {
                // WriteVisualStudioErrorList passes the message text here before adding the task,
                // so a null text throws and no task is added.
                throw new ArgumentNullException("text");
            }

            // Only whether a match exists matters here; TaskHelp runs the same pattern again to
            // extract the link.
            Match match = Regex.Match(text, hyperlinkStr);
            Logger.GetInstance().LogInfo2("Main.ContainsLink - EXIT");
            
            return match.Success;
        }

        private void TaskHelp(object sender, EventArgs e)
        {
            Logger.GetInstance().LogInfo2("Main.TaskHelp - ENTER");
            Task task = sender as Task;
            if (!(sender is Task))
            {
                throw new ArgumentException("sender");
            }

            string link = null;

            Match match = Regex.Match(task.Text, hyperlinkStr);
            if(match.Success)
            {
                // Captures[0] of a successful match is the whole matched text, so only the first
                // link in the message is opened.
                link = match.Captures[0].Value;
            }

            if (link != null)
            {
                Main.m_MainInstance.GetDTE().ItemOperations.Navigate(link, EnvDTE.vsNavigateOptions.vsNavigateOptionsDefault);
            }
            Logger.GetInstance().LogInfo2("Main.TaskHelp - EXIT");
        }
    }
}

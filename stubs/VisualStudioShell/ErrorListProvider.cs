// Stands in for the Visual Studio SDK's Shell ErrorListProvider (and its TaskProvider base).
// Protocol with the Visual Studio stand-in (the host), all services through the
// System.IServiceProvider given to the constructor; a missing service is skipped, tasks are kept:
// - The constructor asks for SVsTaskList as IVsTaskList and calls RegisterTaskProvider(this, out
//   cookie); Dispose calls UnregisterTaskProvider(cookie).
// - Tasks.Add/Clear call IVsTaskList.RefreshTasks(cookie) unless refresh is suspended;
//   ResumeRefresh ends the suspension and calls it. The host then calls EnumTaskItems, which
//   gives an IVsEnumTaskItems over a copy of the tasks; each task is an IVsTaskItem (NavigateTo
//   raises Navigate, NavigateToHelp raises Help), each ErrorTask also an IVsErrorItem.
// - Show asks for SVsUIShell as IVsUIShell, calls FindToolWindow(FTW_fForceCreate, Error List
//   {D78612C7-9962-4B83-95D9-268046DAD23A}, out frame) and frame.Show().
// Interface methods the host does not call throw NotImplementedException.
using System;
using System.Collections;
using System.Collections.Generic;
using Microsoft.VisualStudio.Shell.Interop;

namespace Microsoft.VisualStudio.Shell
{
    public class ErrorListProvider : IVsTaskProvider, IDisposable
    {
        private static readonly Guid ErrorListGuid = new Guid("D78612C7-9962-4B83-95D9-268046DAD23A");

        private System.IServiceProvider m_Provider;
        private IVsTaskList m_TaskList;
        private uint m_Cookie;
        private int m_Suspended;
        private TaskCollection m_Tasks;

        public ErrorListProvider(System.IServiceProvider provider)
        {
            m_Provider = provider;
            m_Tasks = new TaskCollection(this);
            m_TaskList = provider.GetService(typeof(SVsTaskList)) as IVsTaskList;
            if (m_TaskList != null)
            {
                m_TaskList.RegisterTaskProvider(this, out m_Cookie);
            }
        }

        public string ProviderName { get; set; }

        public Guid ProviderGuid { get; set; }

        public TaskCollection Tasks
        {
            get
            {
                return m_Tasks;
            }
        }

        public void SuspendRefresh()
        {
            m_Suspended++;
        }

        public void ResumeRefresh()
        {
            if (m_Suspended > 0)
            {
                m_Suspended--;
            }
            if (m_Suspended == 0)
            {
                Refresh();
            }
        }

        internal void Changed()
        {
            if (m_Suspended == 0)
            {
                Refresh();
            }
        }

        private void Refresh()
        {
            if (m_TaskList != null)
            {
                m_TaskList.RefreshTasks(m_Cookie);
            }
        }

        public void Show()
        {
            IVsUIShell shell = m_Provider.GetService(typeof(SVsUIShell)) as IVsUIShell;
            if (shell == null)
            {
                return;
            }
            Guid errorList = ErrorListGuid;
            IVsWindowFrame frame;
            shell.FindToolWindow((uint)__VSFINDTOOLWIN.FTW_fForceCreate, ref errorList, out frame);
            if (frame != null)
            {
                frame.Show();
            }
        }

        public void Dispose()
        {
            if (m_TaskList != null)
            {
                m_TaskList.UnregisterTaskProvider(m_Cookie);
                m_TaskList = null;
            }
        }

        public int EnumTaskItems(out IVsEnumTaskItems ppenum)
        {
            ppenum = new TaskEnumerator(m_Tasks.ToArray());
            return VSConstants.S_OK;
        }

        public int ImageList(out IntPtr phImageList)
        {
            throw new NotImplementedException();
        }

        public int SubcategoryList(uint cbstr, string[] rgbstr, out uint pcActual)
        {
            throw new NotImplementedException();
        }

        public int ReRegistrationKey(out string pbstrKey)
        {
            throw new NotImplementedException();
        }

        public int OnTaskListFinalRelease(IVsTaskList pTaskList)
        {
            m_TaskList = null;
            return VSConstants.S_OK;
        }
    }

    public class TaskCollection : IEnumerable<Task>
    {
        private ErrorListProvider m_Owner;
        private List<Task> m_Tasks = new List<Task>();

        internal TaskCollection(ErrorListProvider owner)
        {
            m_Owner = owner;
        }

        public int Count
        {
            get
            {
                lock (m_Tasks)
                {
                    return m_Tasks.Count;
                }
            }
        }

        public void Add(Task task)
        {
            lock (m_Tasks)
            {
                m_Tasks.Add(task);
            }
            m_Owner.Changed();
        }

        public void Clear()
        {
            lock (m_Tasks)
            {
                m_Tasks.Clear();
            }
            m_Owner.Changed();
        }

        internal Task[] ToArray()
        {
            lock (m_Tasks)
            {
                return m_Tasks.ToArray();
            }
        }

        public IEnumerator<Task> GetEnumerator()
        {
            return ((IEnumerable<Task>)ToArray()).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    internal class TaskEnumerator : IVsEnumTaskItems
    {
        private Task[] m_Tasks;
        private int m_Next;

        public TaskEnumerator(Task[] tasks)
        {
            m_Tasks = tasks;
        }

        public int Next(uint celt, IVsTaskItem[] rgelt, uint[] pceltFetched)
        {
            uint fetched = 0;
            while (fetched < celt && m_Next < m_Tasks.Length)
            {
                rgelt[fetched++] = m_Tasks[m_Next++];
            }
            if (pceltFetched != null && pceltFetched.Length > 0)
            {
                pceltFetched[0] = fetched;
            }
            return (fetched == celt) ? VSConstants.S_OK : VSConstants.S_FALSE;
        }

        public int Skip(uint celt)
        {
            throw new NotImplementedException();
        }

        public int Reset()
        {
            m_Next = 0;
            return VSConstants.S_OK;
        }

        public int Clone(out IVsEnumTaskItems ppenum)
        {
            throw new NotImplementedException();
        }
    }
}

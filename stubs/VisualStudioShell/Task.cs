// Stands in for the Visual Studio SDK's Shell Task and ErrorTask (an Error List entry) and their
// enums. A task is the host's IVsTaskItem; an error task also its IVsErrorItem.
using System;
using Microsoft.VisualStudio.Shell.Interop;

namespace Microsoft.VisualStudio.Shell
{
    public enum TaskPriority
    {
        High = VSTASKPRIORITY.TP_HIGH,
        Normal = VSTASKPRIORITY.TP_NORMAL,
        Low = VSTASKPRIORITY.TP_LOW
    }

    public enum TaskErrorCategory
    {
        Error = __VSERRORCATEGORY.EC_ERROR,
        Warning = __VSERRORCATEGORY.EC_WARNING,
        Message = __VSERRORCATEGORY.EC_MESSAGE
    }

    public enum TaskCategory
    {
        /// <summary>
        /// Only the build-compile category exists here; the SDK's TaskCategory has further members.
        /// </summary>
        BuildCompile = VSTASKCATEGORY.CAT_BUILDCOMPILE
    }

    public class Task : IVsTaskItem
    {
        public string Document { get; set; }

        public int Line { get; set; }

        public int Column { get; set; }

        public string Text { get; set; }

        public TaskPriority Priority { get; set; }

        public TaskCategory Category { get; set; }

        public IVsHierarchy HierarchyItem { get; set; }

        public event EventHandler Navigate;

        public event EventHandler Help;

        public int get_Priority(VSTASKPRIORITY[] ptpPriority)
        {
            ptpPriority[0] = (VSTASKPRIORITY)Priority;
            return VSConstants.S_OK;
        }

        public int put_Priority(VSTASKPRIORITY tpPriority)
        {
            throw new NotImplementedException();
        }

        int IVsTaskItem.Category(VSTASKCATEGORY[] pCat)
        {
            pCat[0] = (VSTASKCATEGORY)Category;
            return VSConstants.S_OK;
        }

        public int SubcategoryIndex(out int pIndex)
        {
            throw new NotImplementedException();
        }

        public int ImageListIndex(out int pIndex)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// A task always reports unchecked here, where the SDK's Task reports its Checked property.
        /// The put_ setters throw instead of storing the value they are given.
        /// </summary>
        public int get_Checked(out int pfChecked)
        {
            pfChecked = 0;
            return VSConstants.S_OK;
        }

        public int put_Checked(int fChecked)
        {
            throw new NotImplementedException();
        }

        public int get_Text(out string pbstrName)
        {
            pbstrName = Text;
            return VSConstants.S_OK;
        }

        public int put_Text(string bstrName)
        {
            throw new NotImplementedException();
        }

        int IVsTaskItem.Document(out string pbstrMkDocument)
        {
            pbstrMkDocument = Document;
            return VSConstants.S_OK;
        }

        int IVsTaskItem.Line(out int piLine)
        {
            piLine = Line;
            return VSConstants.S_OK;
        }

        int IVsTaskItem.Column(out int piCol)
        {
            piCol = Column;
            return VSConstants.S_OK;
        }

        /// <summary>
        /// Every task reports that it cannot be deleted and that every field is read-only, where
        /// the SDK's Task answers from its CanDelete and editability properties.
        /// </summary>
        public int CanDelete(out int pfCanDelete)
        {
            pfCanDelete = 0;
            return VSConstants.S_OK;
        }

        public int IsReadOnly(VSTASKFIELD field, out int pfReadOnly)
        {
            pfReadOnly = 1;
            return VSConstants.S_OK;
        }

        public int HasHelp(out int pfHasHelp)
        {
            pfHasHelp = (Help != null) ? 1 : 0;
            return VSConstants.S_OK;
        }

        public int NavigateTo()
        {
            EventHandler handler = Navigate;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
            return VSConstants.S_OK;
        }

        public int NavigateToHelp()
        {
            EventHandler handler = Help;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
            return VSConstants.S_OK;
        }

        public int OnFilterTask(int fVisible)
        {
            throw new NotImplementedException();
        }

        public int OnDeleteTask()
        {
            throw new NotImplementedException();
        }
    }

    public class ErrorTask : Task, IVsErrorItem
    {
        public TaskErrorCategory ErrorCategory { get; set; }

        public int GetHierarchy(out IVsHierarchy ppProject)
        {
            ppProject = HierarchyItem;
            return VSConstants.S_OK;
        }

        public int GetCategory(out uint pCategory)
        {
            pCategory = (uint)ErrorCategory;
            return VSConstants.S_OK;
        }
    }
}

// Stands in for Visual Studio's automation objects: each interface lists every interface the add-in
// casts one of the host's objects to, so one DispatchProxy per object answers all those casts.
using Microsoft.VisualStudio.CommandBars;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using OleSP = Microsoft.VisualStudio.OLE.Interop.IServiceProvider;

namespace DevEnv
{
    public interface IDte : EnvDTE80.DTE2, OleSP { }
    public interface ISolution : EnvDTE.Solution, EnvDTE80.Solution2 { }
    public interface ISolutionBuild : EnvDTE80.SolutionBuild2 { }
    public interface IEvents : EnvDTE80.Events2 { }
    public interface ICommands : EnvDTE80.Commands2 { }
    public interface IWindows : EnvDTE80.Windows2 { }
    public interface IWindow : EnvDTE80.Window2 { }
    public interface IDebugger : EnvDTE80.Debugger2 { }
    public interface IBars : CommandBars { }
    public interface IControl : CommandBarButton, CommandBarPopup { }
    public interface IColl : EnvDTE.Projects, EnvDTE.ProjectItems, EnvDTE.SelectedItems, EnvDTE.Properties,
        EnvDTE.OutputWindowPanes, EnvDTE.Documents, EnvDTE.SolutionConfigurations, EnvDTE.SolutionContexts, CommandBarControls { }
    public interface ITextBuffer : VsTextBuffer, IVsTextLines { }
}

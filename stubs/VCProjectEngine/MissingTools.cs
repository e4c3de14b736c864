// Stands in for three VCProjectEngine interfaces that the served VCProjectEngine 17.x no longer has;
// ObteTec only type-tests them.
namespace Microsoft.VisualStudio.VCProjectEngine
{
    public interface VCWebDeploymentTool
    {
    }

    public interface VCCustomBuildRule
    {
    }

    public interface VCAppVerifierTool
    {
    }
}

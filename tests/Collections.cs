using Xunit;

namespace GalneNia.Tests
{
    /// <summary>Runs of the Visual Studio stand-in share the user's registry: one at a time.</summary>
    [CollectionDefinition("IDE", DisableParallelization = true)]
    public class IdeCollection
    {
    }
}

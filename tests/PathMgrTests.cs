/*
 * Checks how a PathMgr built straight from a string splits it into folder, file name, base name
 * and extension.
 */
using Xunit;

namespace GalneNia.Tests
{
    public class PathMgrTests
    {
        public PathMgrTests()
        {
            TestSupport.EnsureLogger();
        }

        [Fact]
        public void SplitsAtLastBackslashAndLastDot()
        {
            PathMgr path = @"C:\src\app.v2.sln";
            Assert.Equal(@"C:\src\", path.GetPath());
            Assert.Equal("app.v2.sln", path.GetFileName());
            Assert.Equal("app.v2", path.GetBaseName());
            Assert.Equal(".sln", path.GetExtension());

            // A forward slash is not treated as a separator here, so the whole text becomes the
            // base name and the folder part is empty.
            PathMgr bare = "build/out";
            Assert.Equal("", bare.GetPath());
            Assert.Equal("build/out", bare.GetBaseName());
            Assert.Equal("", bare.GetExtension());
        }
    }
}

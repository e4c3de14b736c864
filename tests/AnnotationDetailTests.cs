/*
 * Checks that AnnotationDetail writes its set flags as a comma-separated list of names and reads
 * such a list back into the same flags.
 */
using GalneNia;
using Xunit;

namespace GalneNia.Tests
{
    public class AnnotationDetailTests
    {
        [Fact]
        public void RoundTripsThroughText()
        {
            AnnotationDetail detail = new AnnotationDetail(true, false, true, true, false);
            Assert.Equal("basic,lookup,env", detail.ToString());

            AnnotationDetail read = new AnnotationDetail(false, false, false, false, false);
            // By the expected text, reading replaces the earlier flags and matches names without
            // regard to case, while the space-led " env" and the unknown "bogus" are dropped.
            read.FromString("FILE,registry, env,bogus");
            Assert.Equal("file,registry", read.ToString());
            Assert.Equal("", new AnnotationDetail(false, false, false, false, false).ToString());
        }
    }
}

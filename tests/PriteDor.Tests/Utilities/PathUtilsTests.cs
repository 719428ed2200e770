/*
 * Checks that HandlePath turns file URIs, drive paths with a leading slash and plain paths into
 * one local path. It decodes percent escapes and upper-cases the drive letter, while Unix paths
 * keep their forward slashes.
 */
using PriteDor.Extension.Utilities;
using Xunit;

namespace PriteDor.Tests.Utilities
{
    public class PathUtilsTests
    {
        [Theory]
        [InlineData("file:///c%3A/a%20b/x.cs", @"C:\a b\x.cs")]
        [InlineData("file:///C:/src/y.cs", @"C:\src\y.cs")]
        [InlineData("/C:/x", @"C:\x")]
        [InlineData(@"d:\work\z.cs", @"D:\work\z.cs")]
        [InlineData("/home/u/z.cs", "/home/u/z.cs")]
        [InlineData("file:///home/u/a%20b.cs", "/home/u/a b.cs")]
        public void HandlePathGivesOneLocalPath(string input, string expected)
        {
            Assert.Equal(expected, PathUtils.HandlePath(input));
        }
    }
}

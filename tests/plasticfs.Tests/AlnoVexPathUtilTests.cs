/*
 * Checks that PathUtil maps a normalized forward-slash path under the workspace root to a rooted
 * path in this platform's separators. The root itself becomes the bare separator, and any path
 * outside the root is refused.
 */
using System.IO;

using PlasticFs.AlnoVex;
using Xunit;

namespace PlasticFs.Tests
{
    public class AlnoVexPathUtilTests
    {
        [Fact]
        public void ProtocolPathsBecomePathsFromTheWorkspaceRoot()
        {
            string root = Path.Combine(Path.GetTempPath(), "wk");
            // The protocol side writes the same root with forward slashes, even where the platform
            // uses backslashes.
            string protocolRoot = root.Replace('\\', '/');
            string sep = Path.DirectorySeparatorChar.ToString();
            string path;

            Assert.True(PathUtil.AbsolutePathToWinFspPath(
                PathUtil.NormalizePath(protocolRoot + "/src/a.txt"), root, out path));
            Assert.Equal(sep + "src" + sep + "a.txt", path);

            Assert.True(PathUtil.AbsolutePathToWinFspPath(
                PathUtil.NormalizePath(protocolRoot), root, out path));
            Assert.Equal(sep, path);

            Assert.False(PathUtil.AbsolutePathToWinFspPath(
                PathUtil.NormalizePath("/elsewhere/a.txt"), root, out path));

            // A sibling folder whose name begins with the root's is not below it.
            Assert.False(PathUtil.AbsolutePathToWinFspPath(
                PathUtil.NormalizePath(protocolRoot + "2/a.txt"), root, out path));
            // A refused path leaves the out value empty rather than null.
            Assert.Equal(string.Empty, path);
        }
    }
}

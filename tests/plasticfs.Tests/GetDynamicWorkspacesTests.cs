/*
 * Checks the workspaces-file reader. GetFromFile keeps only dynamic lines, in file order, skipping
 * comments, blank lines and other types. GetInitialTreeSpec gives a line's optional fifth field or
 * null, and RemoveInitialTreeSpec drops that field but keeps the workspace. A line short of its
 * type field throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Codice.CM.Common;
using Xunit;

namespace PlasticFs.Tests
{
    public class GetDynamicWorkspacesTests
    {
        [Fact]
        public void KeepsDynamicWorkspacesInFileOrderAndRemovesTheInitialTreeSpec()
        {
            Guid a = Guid.NewGuid(), b = Guid.NewGuid(), c = Guid.NewGuid();
            string file = Path.GetTempFileName();
            try
            {
                File.WriteAllLines(file, new[]
                {
                    "# name|path|id|type|initial tree spec",
                    "wkc|/wk/c|" + c + "|dynamic|br:/main@repo@local",
                    "wka|/wk/a|" + a + "|regular",
                    "",
                    "wkb|/wk/b|" + b + "|dynamic",
                });

                List<WorkspaceInfo> result = GetDynamicWorkspaces.GetFromFile(file);
                // c comes first because it is first in the file; wka is regular and is left out.
                Assert.Equal(new[] { c, b }, result.Select(w => w.Id));
                Assert.Equal("/wk/c", result[0].ClientPath);

                Assert.Equal("br:/main@repo@local", GetDynamicWorkspaces.GetInitialTreeSpec(file, c));
                // A dynamic line with no fifth field has no initial tree spec.
                Assert.Null(GetDynamicWorkspaces.GetInitialTreeSpec(file, b));

                GetDynamicWorkspaces.RemoveInitialTreeSpec(file, c);
                Assert.Null(GetDynamicWorkspaces.GetInitialTreeSpec(file, c));
                Assert.Equal(new[] { c, b }, GetDynamicWorkspaces.GetFromFile(file).Select(w => w.Id));
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void TruncatedLineFails()
        {
            string file = Path.GetTempFileName();
            try
            {
                // This line has three fields and no newline, so the type is missing.
                File.WriteAllText(file, "wk|/wk/a|" + Guid.NewGuid());
                Assert.ThrowsAny<FormatException>(() => GetDynamicWorkspaces.GetFromFile(file));
            }
            finally
            {
                File.Delete(file);
            }
        }
    }
}

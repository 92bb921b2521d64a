/*
 * Each test builds repositories as plain files in a server folder through MountedWorkspace, mounts
 * a branch spec, and then drives the WinFsp file system the way the OS would. It lists folders,
 * reads whole files, asks for security and reparse data by name, or opens a path with a given
 * access. MountGame is the shared layout: changesets 1 and 2 of repository game on branch /main,
 * owned by alice and bob, so most assertions tell the head revision from the older one by content
 * and size. Tests in the client.conf collection are not run by xUnit in parallel with one another.
 */
using System.IO;
using System.Linq;
using System.Text;

using Fsp.Interop;
using PlasticFs.Writable.WinFsp;
using Xunit;

using FspFileInfo = Fsp.Interop.FileInfo;

namespace PlasticFs.Tests
{
    /// <summary>
    /// A workspace mounted from a server folder, browsed and read as the OS does.
    /// </summary>
    [Collection("client.conf")]
    public class PlasticFileSystemReadTests
    {
        static MountedWorkspace MountGame()
        {
            MountedWorkspace wk = new MountedWorkspace();
            wk.WriteOnServer("game/1/a.txt", "first");
            wk.WriteOnServer("game/1/src/main.c", "int x;\n");
            wk.WriteOnServer("game/2/a.txt", "second version");
            wk.WriteOnServer("game/2/src/main.c", "int x;\n");
            wk.WriteOnServer("game/branches", "/main 1 2\n");
            wk.WriteOnServer("game/owners", "1 alice\n2 bob\n");
            wk.Mount("br:/main@game@local");
            return wk;
        }

        [Fact]
        public void TheRootListsTheChangesetsFilesAndFoldersWithTheirSizes()
        {
            using (MountedWorkspace wk = MountGame())
            {
                // List returns the folder's entries keyed by name; 14 is the length of "second
                // version", the head content of a.txt, and 7 that of "int x;\n".
                var root = wk.List("/");

                Assert.Equal(14UL, root["a.txt"].FileSize);
                Assert.NotEqual(0U, root["src"].FileAttributes & (uint)FileAttributes.Directory);
                // .plastic appears in the root listing while .status does not, although the write
                // tests read /.status by path, so it can be opened without being listed.
                Assert.True(root.ContainsKey(".plastic"));
                Assert.False(root.ContainsKey(".status"));
                Assert.Equal(7UL, wk.List("/src")["main.c"].FileSize);
            }
        }

        [Fact]
        public void ReadingAFileGivesTheServersBytesAndKeepsThemInTheSharedCache()
        {
            using (MountedWorkspace wk = MountGame())
            {
                // The read returns the head bytes; the cache check scans every file under
                // CacheBasePath for one holding the same text, so it does not depend on how cache
                // files are named.
                Assert.Equal("second version", wk.ReadAll("/a.txt"));

                Assert.Contains(
                    Directory.GetFiles(wk.CacheBasePath, "*", SearchOption.AllDirectories),
                    f => File.ReadAllText(f) == "second version");
            }
        }

        [Fact]
        public void TheHistFolderOfAFileListsItsRevisions()
        {
            using (MountedWorkspace wk = MountGame())
            {
                // The @hist listing includes the . and .. entries, so they are dropped and the
                // rest sorted before comparing; each name is the file name, #cs_ and the
                // changeset, a dash and its owner, then the original extension.
                string[] revisions = wk.List("/a.txt@hist").Keys
                    .Where(n => n != "." && n != "..").OrderBy(n => n).ToArray();

                Assert.Equal(new[] { "a.txt#cs_1-alice.txt", "a.txt#cs_2-bob.txt" }, revisions);
                Assert.Equal("first", wk.ReadAll("/a.txt@hist/a.txt#cs_1-alice.txt"));
            }
        }

        [Fact]
        public void ASpecFileReadsThatRevisionsBytes()
        {
            using (MountedWorkspace wk = MountGame())
            {
                // A #cs_1 suffix on a path opens that changeset's content, "first", rather than
                // the head's "second version".
                Assert.Equal("first", wk.ReadAll("/a.txt#cs_1"));

                // The OS asks before it opens or creates: only a spec that parses is there.
                uint attributes;
                byte[] descriptor = null;
                // A result of 0 (STATUS_SUCCESS) means the name exists; #backup is not a changeset
                // spec, so the same query answers not found.
                Assert.Equal(0, wk.Fs.GetSecurityByName(MountedWorkspace.P("/a.txt#cs_1"), out attributes, ref descriptor));
                Assert.Equal(NtStatus.STATUS_OBJECT_NAME_NOT_FOUND,
                    wk.Fs.GetSecurityByName(MountedWorkspace.P("/a.txt#backup"), out attributes, ref descriptor));

                // A changeset spec that is no number opens nothing.
                FileContext context;
                Assert.Equal(NtStatus.STATUS_OBJECT_NAME_NOT_FOUND, wk.TryOpen("/a.txt#cs_last", MountedWorkspace.READ, out context));
            }
        }

        [Fact]
        public void TheAnnotateFileShowsEachLinesAuthor()
        {
            using (MountedWorkspace wk = new MountedWorkspace())
            {
                wk.WriteOnServer("game/1/a.txt", "one\ntwo\n");
                wk.WriteOnServer("game/2/a.txt", "one\nTWO\n");
                wk.WriteOnServer("game/branches", "/main 1 2\n");
                wk.WriteOnServer("game/owners", "1 alice\n2 bob\n");
                // Each of the 100000 rows is its number and a newline, and the same text is stored
                // in both changesets.
                string big = string.Concat(Enumerable.Range(0, 100000).Select(i => i + "\n"));
                wk.WriteOnServer("game/1/big.txt", big);
                wk.WriteOnServer("game/2/big.txt", big);
                wk.Mount("br:/main@game@local");

                // Each annotate row starts with the author of the changeset that last set the line
                // and ends with the line's text: line one is unchanged since alice's changeset 1,
                // line two changed in bob's changeset 2.
                string[] lines = wk.ReadAll("/a.txt@annotate").Split('\n');

                Assert.StartsWith("alice", lines[0]);
                Assert.EndsWith("one", lines[0]);
                Assert.StartsWith("bob", lines[1]);
                Assert.EndsWith("TWO", lines[1]);

                // A long file's rows are all written, each with its own line.
                lines = wk.ReadAll("/big.txt@annotate").Split('\n');
                // All 100000 rows end with a newline, so Split yields 100001 pieces with an empty
                // last one, and index 99999 is the row for the number 99999.
                Assert.Equal(100001, lines.Length);
                Assert.EndsWith("99999", lines[99999]);
            }
        }

        [Fact]
        public void TheInfoFileShowsTheCachedAndPrivateSizes()
        {
            using (MountedWorkspace wk = MountGame())
            {
                // Reading a.txt first brings its 14 bytes into the cache, so @info reports cached
                // 14 and, with no local edits, private 0.
                wk.ReadAll("/a.txt");
                string info = wk.ReadAll("/a.txt@info");

                Assert.Contains("private: 0 ", info);
                Assert.Contains("cached: 14 ", info);
            }
        }

        [Fact]
        public void ASymlinkReportsItsTarget()
        {
            using (MountedWorkspace wk = new MountedWorkspace())
            {
                wk.WriteOnServer("game/1/a.txt", "first");
                // The link is created directly in changeset 1's server folder with the relative
                // target a.txt, before the mount.
                MountedWorkspace.Symlink("a.txt", wk.ServerPath("game/1/link"));
                wk.WriteOnServer("game/branches", "/main 1\n");
                wk.Mount("br:/main@game@local");

                FspFileInfo info = wk.List("/")["link"];
                Assert.Equal(ReparseTags.IO_REPARSE_TAG_SYMLINK, info.ReparseTag);

                byte[] data = null;
                Assert.Equal(0, wk.Fs.GetReparsePointByName(MountedWorkspace.P("/link"), false, ref data));
                // The buffer follows the Windows symlink reparse layout: bytes 14-15 hold the
                // print name length in bytes and the path buffer starts at byte 20, so reading
                // from 20 expects the print name first, in UTF-16.
                int nameLength = System.BitConverter.ToUInt16(data, 14);
                Assert.Equal("a.txt", Encoding.Unicode.GetString(data, 20, nameLength));
            }
        }

        [Fact]
        public void AnXlinkedFolderListsTheOtherRepositorysFiles()
        {
            using (MountedWorkspace wk = new MountedWorkspace())
            {
                wk.WriteOnServer("engine/1/core.c", "core");
                wk.WriteOnServer("engine/branches", "/main 1\n");
                wk.WriteOnServer("game/1/a.txt", "first");
                // The xlinks line for changeset 1 of game maps the /lib folder to changeset 1 of
                // repository engine; 4 is the length of "core".
                wk.WriteOnServer("game/1.xlinks", "/lib engine 1 readonly\n");
                wk.WriteOnServer("game/branches", "/main 1\n");
                wk.Mount("br:/main@game@local");

                Assert.Equal(4UL, wk.List("/lib")["core.c"].FileSize);
                Assert.Equal("core", wk.ReadAll("/lib/core.c"));
            }
        }

        [Fact]
        public void AMissingPathAnswersNotFound()
        {
            using (MountedWorkspace wk = MountGame())
            {
                FileContext context;
                // A missing file does not open, and neither does its @hist folder; an empty
                // history is not returned.
                Assert.Equal(NtStatus.STATUS_OBJECT_NAME_NOT_FOUND, wk.TryOpen("/nothing.txt", MountedWorkspace.READ, out context));
                Assert.Equal(NtStatus.STATUS_OBJECT_NAME_NOT_FOUND, wk.TryOpen("/src/nothing.c@hist", MountedWorkspace.READ, out context));
            }
        }
    }
}

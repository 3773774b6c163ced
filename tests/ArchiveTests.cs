/*
 * Builds real zip files with 7z and checks three paths through them: ParseList turning a 7z
 * listing into a folder tree, the /x-smart verb deciding whether to wrap extracted output, and the
 * hzip program's list command with its summary line.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace WelleZo.Tests
{
    public class ArchiveTests
    {
        [Fact]
        public void ParseListBuildsTreeWithImplicitAndListedFolders()
        {
            string d = H.NewDir();
            H.Write(d, "a/x.txt", "x");
            H.Write(d, "docs/sub/deep.txt", "deep");
            Directory.CreateDirectory(Path.Combine(d, "b"));
            string zip = Path.Combine(d, "t.zip");
            // 폴더 항목 b 를 a 로 바꾸면 a 는 자기 파일보다 뒤에 나온다. docs 와 docs\sub 는 목록에 없다.
            H.SevenZ(d, "a", zip, "a/x.txt", "b", "docs/sub/deep.txt");
            Assert.True(SevenZip.Rename(zip, null, new[] { new System.Collections.Generic.KeyValuePair<string, string>("b", "a") }).Ok);

            var r = SevenZip.ListRaw(zip, null);
            var info = SevenZip.ParseList(zip, r.StdOut);

            Assert.Equal("zip", info.Type);
            // docs appears although the archive has no entry of that name; it comes from the path
            // docs/sub/deep.txt.
            Assert.Equal(new[] { "a", "docs" }, info.TopLevelNames().OrderBy(n => n));
            // Looking up "A" finds "a", so folder lookup ignores case.
            var a = info.FindDir("A");
            Assert.False(a.Implicit);
            Assert.Equal("x.txt", a.Children.Single().Name);
            var sub = info.FindDir(@"docs\sub");
            Assert.True(sub.Implicit);
            Assert.Equal(@"docs\sub\deep.txt", sub.Children.Single().Path);
            Assert.Same(info.Root, info.FindDir(""));
            Assert.Null(info.FindDir("none"));
            // Two files and three folders (a, docs, docs\sub); the sizes are 1 byte for "x" plus 4
            // for "deep", giving 5.
            Assert.Equal(2, info.FileCount);
            Assert.Equal(3, info.DirCount);
            Assert.Equal(5, info.TotalSize);
        }

        [Fact]
        public void SmartExtractKeepsOneTopFolderAndWrapsSeveral()
        {
            string d = H.NewDir();
            H.Write(d, "src/one/f.txt", "1");
            H.Write(d, "src/two.txt", "2");
            H.SevenZ(Path.Combine(d, "src"), "a", Path.Combine(d, "single.zip"), "one");
            H.SevenZ(Path.Combine(d, "src"), "a", Path.Combine(d, "many.zip"), "one", "two.txt");

            // single.zip has one top folder, so it is extracted straight into d.
            Assert.Equal(0, H.Verb(d, "/x-smart", "single.zip"));
            Assert.Equal("1", File.ReadAllText(Path.Combine(d, "one", "f.txt")));

            // many.zip has two top-level items, so they go into a folder named after the archive;
            // the second run finds "many" taken and gets "many (2)".
            Assert.Equal(0, H.Verb(d, "/x-smart", "many.zip"));
            Assert.Equal(0, H.Verb(d, "/x-smart", "many.zip"));
            foreach (var dir in new[] { "many", "many (2)" })
            {
                Assert.Equal("2", File.ReadAllText(Path.Combine(d, dir, "two.txt")));
                Assert.True(File.Exists(Path.Combine(d, dir, "one", "f.txt")));
            }
        }

        [Fact]
        public void HzipListsEntriesAndCounts()
        {
            string d = H.NewDir();
            H.Write(d, "p/q/r.txt", "hello");
            H.Write(d, "top.txt", "hi");
            H.SevenZ(d, "a", "t.zip", "p/q/r.txt", "top.txt");

            var (code, output) = H.Hzip(d, "l", "t.zip");

            Assert.Equal(0, code);
            Assert.Contains(@"p\q\r.txt", output);
            // p and p\q are the two folders; "hello" plus "hi" is 7 bytes, printed without
            // decimals because it is under 1024.
            Assert.Contains("파일 2개, 폴더 2개, 원본 7 B", output);
        }
    }
}

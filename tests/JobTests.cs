/*
 * Runs whole jobs end to end: verbs through Program.Run, the hzip process, split-volume discovery
 * and joining, the name helpers in Util, and the MainForm and HashForm windows. The windows are
 * really shown and read back by searching their control trees with H.Find.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace WelleZo.Tests
{
    public class JobTests
    {
        /// <summary>
        /// 3000 varied bytes; stored in 1 KB volumes, they need at least three pieces.
        /// </summary>
        public static readonly byte[] Data = Enumerable.Range(0, 3000).Select(i => (byte)(i * 7919 % 251)).ToArray();

        // a.7z.001, a.7z.002 … (저장, 1KB 씩)
        public static string SplitArchive()
        {
            string d = H.NewDir();
            // Writing the empty src/x creates src; ".." from that file's path then puts data.bin
            // in src.
            File.WriteAllBytes(Path.Combine(H.Write(d, "src/x", ""), "..", "data.bin"), Data);
            // -mx=0 stores without compression and -v1k splits into 1 KB volumes; running inside
            // src keeps the entry name as data.bin.
            H.SevenZ(Path.Combine(d, "src"), "a", "-mx=0", "-v1k", Path.Combine(d, "a.7z"), "data.bin");
            return d;
        }

        [Fact]
        public void CompressZipVerbWritesFolderZip()
        {
            string d = H.NewDir();
            H.Write(d, "dir/f.txt", "f");

            Assert.Equal(0, H.Verb(d, "/c-zip", "dir"));

            var info = SevenZip.ParseList("dir.zip", SevenZip.ListRaw(Path.Combine(d, "dir.zip"), null).StdOut);
            Assert.Contains(info.Entries, e => e.Path == @"dir\f.txt");
        }

        [Fact]
        public void HzipUnwrapsCompressedTar()
        {
            string d = H.NewDir();
            H.Write(d, "proj/a.txt", "A");
            H.Write(d, "proj/lib/b.txt", "B");
            Assert.Equal(0, H.Hzip(d, "a", "p.tar.gz", "proj").code);
            string o = H.NewDir();

            // xs on a .tar.gz removes both layers, so proj appears directly under o.
            var (code, output) = H.Hzip(o, "xs", Path.Combine(d, "p.tar.gz"));

            Assert.Equal(0, code);
            Assert.Equal("A", File.ReadAllText(Path.Combine(o, "proj", "a.txt")));
            Assert.Equal("B", File.ReadAllText(Path.Combine(o, "proj", "lib", "b.txt")));
        }

        [Fact]
        public void SplitVolumesJoinIntoAnArchiveThatOpens()
        {
            string d = SplitArchive();
            var parts = Util.ArchiveVolumes(Path.Combine(d, "a.7z.001"));
            Assert.True(parts.Count >= 3);
            // Starting from .001 the volumes come back in name order, and starting from the second
            // volume only it and the later ones are returned.
            Assert.Equal(Directory.GetFiles(d, "a.7z.*").OrderBy(p => p), parts);
            Assert.Equal(parts.Skip(1), Util.ArchiveVolumes(parts[1]));

            string joined = Path.Combine(d, "a.7z");
            // Concatenating the pieces in order rebuilds the full archive, which 7z then tests.
            File.WriteAllBytes(joined, parts.SelectMany(File.ReadAllBytes).ToArray());
            Assert.True(SevenZip.Test(joined, null, null, null, null).Ok);
        }

        [Fact]
        public void NameRules()
        {
            Assert.Equal("a", Util.ArchiveBaseName(@"C:\x\a.zip"));
            Assert.Equal("a", Util.ArchiveBaseName("a.tar.gz"));
            Assert.Equal("a", Util.ArchiveBaseName("a.7z.001"));
            Assert.Equal("a", Util.ArchiveBaseName("a.part1.rar"));
            // The lazy prefix keeps inner dots, so only the last extension is removed.
            Assert.Equal("my.data", Util.ArchiveBaseName("my.data.egg"));
            Assert.True(Util.IsArchive("a.ALZ") && Util.IsArchive("a.zip.001") && Util.IsArchive("a.part01.rar"));
            Assert.False(Util.IsArchive("a.002") || Util.IsArchive("a.txt"));
            Assert.True(Util.IsCompressedTar("a.TGZ") && !Util.IsCompressedTar("a.gz"));
            Assert.True(Util.IsUpdatable("a.7z") && !Util.IsUpdatable("a.egg") && !Util.IsUpdatable("a.7z.001"));
            Assert.Equal("plain", Util.QuoteArg("plain"));
            Assert.Equal("\"\"", Util.QuoteArg(""));
            // Unescaped, the input is a "b\ and the output is "a \"b\\": the quote gains one
            // backslash and the trailing backslash is doubled before the closing quote.
            Assert.Equal("\"a \\\"b\\\\\"", Util.QuoteArg("a \"b\\"));
            Assert.Equal("1.5 KB", Util.FormatSize(1536));
        }

        [Fact]
        public void WindowListsArchiveWithTypeNamesAndStatus()
        {
            string d = H.NewDir();
            H.Write(d, "sub/deep/x.txt", "x");
            H.Write(d, "y.md", "y");
            H.SevenZ(d, "a", "w.zip", "sub/deep/x.txt", "y.md");
            using (var f = new MainForm(null))
            {
                f.Show();
                f.LoadArchive(Path.Combine(d, "w.zip"));
                // Column 3 is the type column: a folder shows the folder type text, and a file
                // shows its uppercased extension followed by the word for file.
                var rows = H.Find<ListView>(f, l => true).Items.Cast<ListViewItem>().Select(i => i.Text + "|" + i.SubItems[3].Text).ToList();
                Assert.Equal(new[] { "sub|파일 폴더", "y.md|MD 파일" }, rows);
                var status = H.Find<StatusStrip>(f, s => true).Items[0].Text;
                // Two folders are counted: sub and the implicit sub\deep.
                Assert.StartsWith("파일 2개, 폴더 2개", status);
                var tools = H.Find<ToolStrip>(f, t => !(t is StatusStrip)).Items.Cast<ToolStripItem>();
                // A plain zip is updatable, so adding is enabled.
                Assert.True(tools.Single(i => i.Text == "추가").Enabled);

                // .tar.gz 는 풀어 둔 임시 tar 를 보여 준다: 고쳐도 원본에 남지 않으므로 읽기 전용
                H.SevenZ(d, "a", "w.tar", "y.md");
                H.SevenZ(d, "a", "w.tar.gz", "w.tar");
                f.LoadArchive(Path.Combine(d, "w.tar.gz"));
                Assert.False(tools.Single(i => i.Text == "추가").Enabled || tools.Single(i => i.Text == "삭제").Enabled);
                Assert.Contains("읽기 전용", H.Find<StatusStrip>(f, s => true).Items[1].Text);
            }
        }

        [Fact]
        public void HashWindowComputesRowsAndKeepsCopyButtonsInside()
        {
            string file = H.Write(H.NewDir(), "a.txt", "hash me");
            using (var f = new HashForm(new[] { file }))
            {
                f.Show();
                var row = H.Find<ListView>(f, l => true).Items[0];
                // Polls for about five seconds at most, pumping messages so results posted to the
                // form can appear.
                for (int i = 0; i < 500 && row.SubItems[2].Text == "계산 중..."; i++) { Application.DoEvents(); System.Threading.Thread.Sleep(10); }
                // The CRC column shows eight uppercase hex digits.
                Assert.Equal(H.Crc(File.ReadAllBytes(file)).ToString("X8"), row.SubItems[2].Text);
                foreach (var text in new[] { "선택 항목 복사", "모두 복사" })
                    Assert.InRange(H.Find<Button>(f, b => b.Text == text).Right, f.ClientSize.Width / 2, f.ClientSize.Width);
            }
        }
    }
}

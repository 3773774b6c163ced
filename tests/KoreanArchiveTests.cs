/*
 * Feeds hand-built EGG and ALZ images from Egg.Build and Alz.Build to the SevenZip entry points
 * and checks listings, extraction, name-conflict modes, removal of ".." from entry names,
 * ZipCrypto password handling and damaged-entry reporting. Save writes each archive into its own
 * fresh folder.
 */
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace WelleZo.Tests
{
    public class KoreanArchiveTests
    {
        static string Save(byte[] data, string name)
        {
            string p = Path.Combine(H.NewDir(), name);
            File.WriteAllBytes(p, data);
            return p;
        }

        static byte[] Text(string s) { return Encoding.UTF8.GetBytes(s); }

        [Fact]
        public void EggListsAndExtractsFoldersAndFiles()
        {
            string egg = Save(Egg.Build(
                new EggItem { Name = "docs", Dir = true },
                new EggItem { Name = "docs/readme.txt", Data = Text("deflated text deflated text") },
                new EggItem { Name = "plain.bin", Data = Text("stored"), Method = 0 },
                // 윈도우가 아닌 곳의 알집: WINDOWS 대신 POSIX 정보 (폴더는 S_IFDIR)
                new EggItem { Name = "자료", Dir = true, Mode = 0x41ED },
                new EggItem { Name = "자료/메모.txt", Data = Text("메모"), Method = 0, Mode = 0x81A4 }), "a.egg");

            var info = SevenZip.ParseList(egg, SevenZip.ListRaw(egg, null).StdOut);
            Assert.Equal("egg", info.Type);
            // No sorting here: top-level names come back in archive order.
            Assert.Equal(new[] { "docs", "plain.bin", "자료" }, info.TopLevelNames());
            // readme.txt, plain.bin and 메모.txt; folders are not counted.
            Assert.Equal(3, info.FileCount);
            var readme = info.FindDir("docs").Children.Single();
            Assert.Equal(@"docs\readme.txt", readme.Path);
            // "deflated text deflated text" is 13 + 1 + 13 = 27 bytes, the unpacked size.
            Assert.Equal(27, readme.Size);
            Assert.Equal(H.Crc(Text("deflated text deflated text")).ToString("X8"), readme.Crc);
            Assert.Equal(Egg.Time, readme.Modified.ToUniversalTime());

            string dest = H.NewDir();
            // Only the docs selection is extracted, which is why plain.bin must not exist yet.
            var r = SevenZip.Extract(egg, dest, null, new[] { "docs" }, "rename", null, null);
            Assert.True(r.Ok, r.StdErr);
            string file = Path.Combine(dest, "docs", "readme.txt");
            Assert.Equal("deflated text deflated text", File.ReadAllText(file));
            Assert.Equal(Egg.Time, File.GetLastWriteTimeUtc(file));
            Assert.False(File.Exists(Path.Combine(dest, "plain.bin")));

            // 같은 파일이 있으면 -aou 처럼 이름_1, -aos 처럼 건너뛰기
            Assert.True(SevenZip.Extract(egg, dest, null, null, "rename", null, null).Ok);
            Assert.Equal("stored", File.ReadAllText(Path.Combine(dest, "plain.bin")));
            string memo = Path.Combine(dest, "자료", "메모.txt");
            Assert.Equal("메모", File.ReadAllText(memo));
            Assert.Equal(Egg.Time, File.GetLastWriteTimeUtc(memo));
            Assert.True(File.Exists(Path.Combine(dest, "docs", "readme_1.txt")));
            File.WriteAllText(Path.Combine(dest, "plain.bin"), "mine");
            // In skip mode the existing plain.bin keeps its content and no further readme copy
            // appears.
            Assert.True(SevenZip.Extract(egg, dest, null, null, "skip", null, null).Ok);
            Assert.Equal("mine", File.ReadAllText(Path.Combine(dest, "plain.bin")));
            Assert.False(File.Exists(Path.Combine(dest, "docs", "readme_2.txt")));

            // 이름의 ".." 는 7-Zip 처럼 버리고 풀 폴더 안에만 쓴다.
            string up = Save(Egg.Build(new EggItem { Name = "../위.txt", Data = Text("위"), Method = 0 }), "u.egg");
            string inner = Path.Combine(H.NewDir(), "out");
            Assert.True(SevenZip.Extract(up, inner, null, null, "overwrite", null, null).Ok);
            Assert.Equal("위", File.ReadAllText(Path.Combine(inner, "위.txt")));
            Assert.False(File.Exists(Path.Combine(inner, "..", "위.txt")));
        }

        [Fact]
        public void ZipCryptoEggNeedsTheRightPassword()
        {
            // The password mixes Korean and ASCII, so ZipEncrypt receives multi-byte UTF-8.
            string egg = Save(Egg.Build(new EggItem { Name = "secret.txt", Data = Text("top secret"), Password = "비밀 pw" }), "s.egg");

            var info = SevenZip.ParseList(egg, SevenZip.ListRaw(egg, null).StdOut);
            Assert.True(info.AnyEncrypted);
            var wrong = SevenZip.Test(egg, "nope", null, null, null);
            Assert.False(wrong.Ok);
            Assert.True(wrong.WrongPassword);
            // A missing password is reported the same way as a wrong one.
            Assert.True(SevenZip.Test(egg, null, null, null, null).WrongPassword);

            // 작업이 하듯: 저장된 비밀번호가 없으면 물어보고, 틀리면 다시 묻는다.
            int asked = 0;
            // The callback returns the right password only when passed true, so two calls pass
            // only if the first gets false and the second true.
            Assert.True(Ops.ResolveDataPassword(info, w => { asked++; return w ? "비밀 pw" : "nope"; }, null));
            Assert.Equal(2, asked);
            string dest = H.NewDir();
            // Extraction reads info.Password, which must now hold the accepted password.
            Assert.True(SevenZip.Extract(egg, dest, info.Password, null, "overwrite", null, null).Ok);
            Assert.Equal("top secret", File.ReadAllText(Path.Combine(dest, "secret.txt")));
        }

        [Fact]
        public void DamagedEntriesAreReportedAndTheRestExtracted()
        {
            // bad.txt has a wrong stored CRC, cut.txt's data is four bytes short, azo.bin uses
            // method 3, and good.txt is intact.
            string egg = Save(Egg.Build(
                new EggItem { Name = "bad.txt", Data = Text("checksum is wrong"), BadCrc = true },
                new EggItem { Name = "cut.txt", Data = Text("cut short"), Method = 0, CutPacked = 4 },
                new EggItem { Name = "azo.bin", Data = Text("azo"), Method = 3 },
                new EggItem { Name = "good.txt", Data = Text("fine") }), "d.egg");

            string dest = H.NewDir();
            var r = SevenZip.Extract(egg, dest, null, null, "overwrite", null, null);

            // Exit code 2 marks errors, yet bad.txt is still written with its content and good.txt
            // is extracted.
            Assert.Equal(2, r.ExitCode);
            var lines = r.StdErr.Split('\n');
            Assert.Contains("ERROR: CRC Failed : bad.txt", lines);
            Assert.Contains("ERROR: Data Error : cut.txt", lines);
            Assert.Contains("ERROR: Unsupported Method : azo.bin", lines);
            Assert.Equal("checksum is wrong", File.ReadAllText(Path.Combine(dest, "bad.txt")));
            Assert.Equal("fine", File.ReadAllText(Path.Combine(dest, "good.txt")));
            Assert.Contains("CRC 오류", r.ErrorText);

            // A text file named .alz cannot be opened, giving exit code 2 and a Korean message.
            var notArchive = SevenZip.ListRaw(Save(Text("plain text"), "x.alz"), null);
            Assert.Equal(2, notArchive.ExitCode);
            Assert.Contains("압축 파일로 열 수 없습니다", notArchive.ErrorText);
        }

        [Fact]
        public void AlzReadsKoreanCp949Names()
        {
            // The name uses a backslash separator and is encoded in code page 949.
            string alz = Save(Alz.Build(@"한글\문서.txt", Text("안녕하세요")), "k.alz");

            var info = SevenZip.ParseList(alz, SevenZip.ListRaw(alz, null).StdOut);
            var e = info.Entries.Single();
            Assert.Equal(@"한글\문서.txt", e.Path);
            Assert.Equal("문서.txt", e.Name);
            // Matches the date packed into the ALZ header.
            Assert.Equal(new System.DateTime(2024, 5, 6, 7, 8, 10), e.Modified);

            string dest = H.NewDir();
            Assert.True(SevenZip.Extract(alz, dest, null, null, "overwrite", null, null).Ok);
            Assert.Equal("안녕하세요", File.ReadAllText(Path.Combine(dest, "한글", "문서.txt")));
        }
    }
}

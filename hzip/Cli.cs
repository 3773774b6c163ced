/*
 * Parses a command line for archive work (create, extract, smart extract, test, list, hash), hands
 * most of it to a 7za wrapper, and turns the results into process exit codes. Run first copies
 * option flags into static fields and collects the remaining words as positional arguments, then
 * dispatches on the command. The handlers read those static fields, so every option must be parsed
 * before a handler runs. Extract, Test and List all go through Open, which unpacks compressed tars
 * into a temp directory and settles the password by trying candidates and then prompting. Main
 * removes temp files whatever the outcome.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Security;

namespace WelleZo
{
    /// <summary>명령줄 도구 hzip — 7za 의 친절한 사용자 인터페이스이자 파이프라인용 도구.</summary>
    static class Cli
    {
        /// <summary>
        /// Printed for the help flags and after an unknown command.
        /// </summary>
        const string Usage =
@"WelleZo 명령줄 도구 (hzip)

사용법:
  hzip a  <압축파일> <파일/폴더...> [옵션]   압축하기 (형식은 확장자로: zip 7z exe tar tar.gz tar.xz gz xz bz2 wim)
  hzip x  <압축파일> [풀 폴더]   [옵션]      그대로 풀기
  hzip xs <압축파일> [풀 폴더]   [옵션]      알아서 풀기 (폴더 하나면 그대로, 여러 개면 압축 파일 이름 폴더에)
  hzip t  <압축파일>             [옵션]      무결성 테스트
  hzip l  <압축파일>             [옵션]      목록 보기
  hzip h  <파일...>                          해시 (CRC32 · SHA-256)

옵션:
  -p <암호>            암호 (없으면 저장된 비밀번호 → 직접 입력 순서로 시도)
  --level <0-9>        압축 수준 (기본 5)
  --enc <auto|utf8|cp949>   ZIP 파일 이름 인코딩 (cp949: 구형 프로그램 호환)
  --volume <크기>      분할 압축, 예: 100m, 4092m
  --aes / --zipcrypto  ZIP 암호 방식 (기본 AES-256)
  --overwrite <rename|overwrite|skip>   같은 파일이 있을 때 (기본 rename)
  -y                   묻지 않기

예:
  hzip a 자료.zip --enc cp949 자료폴더
  hzip xs 자료.zip
  hzip t 자료.egg
";

        /// <summary>
        /// Exit codes are 0 for help and clean results, 1 for a 7za warning passed through Done, 2
        /// for failures and exceptions, and 3 when a password is needed but cannot be asked for.
        /// </summary>
        static int Main(string[] argv)
        {
            // Set before anything is written, so every message and file name leaves through UTF-8.
            Console.OutputEncoding = Encoding.UTF8;
            try { return Run(argv); }
            catch (PasswordNeeded e) { Console.Error.WriteLine("오류: " + e.Message); return 3; }
            catch (Exception e) { Console.Error.WriteLine("오류: " + e.Message); return 2; }
            finally { Util.CleanupTemp(); }
        }

        // 옵션
        static string password, volume;
        /// <summary>
        /// Goes into -mx; the 0-9 range from the usage text is not checked here.
        /// </summary>
        static int    level = 5;
        /// <summary>
        /// "auto" adds neither -mcu nor -mcp, which leaves the ZIP name encoding to 7za.
        /// </summary>
        static string enc = "auto";
        /// <summary>
        /// Handed to SevenZip.Extract as given and not validated here.
        /// </summary>
        static string overwrite = "rename";
        /// <summary>
        /// zipCrypto only matters for a .zip with a password. yes makes AskPassword throw instead
        /// of prompting.
        /// </summary>
        static bool   zipCrypto, yes;

        static int Run(string[] argv)
        {
            if (argv.Length == 0 || argv[0] == "-h" || argv[0] == "--help" || argv[0] == "/?") { Console.WriteLine(Usage); return 0; }
            // The command is case-insensitive, but option names are matched exactly.
            string cmd = argv[0].ToLowerInvariant();
            var pos = new List<string>();
            for (int i = 1; i < argv.Length; i++)
            {
                string a = argv[i];
                // The delegate captures the loop counter and advances it, so a flag's value is not
                // read again as a positional. Example: {"a","-p","x","out.zip"}: at i=1 next()
                // moves i to 2 and returns "x", and the loop goes on with i=3. If the flag is the
                // last word, it throws, and Main reports exit 2.
                Func<string> next = delegate { if (i + 1 >= argv.Length) throw new ArgumentException(a + " 다음에 값이 필요합니다."); return argv[++i]; };
                switch (a)
                {
                    case "-p":       password = next(); break;
                    // A non-numeric value makes int.Parse throw, which Main reports as exit 2.
                    case "--level":  level = int.Parse(next()); break;
                    case "--enc":    enc = next().ToLowerInvariant(); break;
                    case "--volume": volume = next(); break;
                    case "--overwrite": overwrite = next().ToLowerInvariant(); break;
                    // When both --aes and --zipcrypto are given, the later one wins.
                    case "--aes":    zipCrypto = false; break;
                    case "--zipcrypto": zipCrypto = true; break;
                    case "-y":       yes = true; break;
                    default:
                        // Accepts the attached form "-psecret". Any other unknown word, even one
                        // starting with a dash, becomes positional.
                        if (a.StartsWith("-p") && a.Length > 2) { password = a.Substring(2); break; }
                        pos.Add(a);
                        break;
                }
            }
            // Dispatch happens only after the whole scan, so options may come before or after the
            // file names.
            switch (cmd)
            {
                case "a":  return Add(pos);
                case "x":  return Extract(pos, smart: false);
                case "xs": return Extract(pos, smart: true);
                case "t":  return Test(pos);
                case "l":  return List(pos);
                case "h":  return Hash(pos);
                default:   Console.Error.WriteLine("알 수 없는 명령: " + cmd + "\n"); Console.WriteLine(Usage); return 2;
            }
        }

        // ---- 압축 ---------------------------------------------------------------
        static void Progress(int pct, string file)
        {
            string f = file ?? "";
            // Keeps the last 49 characters behind an ellipsis, so the name shown is at most 50
            // characters.
            if (f.Length > 50) f = "…" + f.Substring(f.Length - 49);
            // The carriage return rewrites the same line. Padding to 52 blanks out a longer
            // earlier name.
            Console.Error.Write("\r" + pct.ToString().PadLeft(3) + "%  " + f.PadRight(52));
        }
        /// <summary>
        /// 60 blanks cover the widest progress line: 3 + 2 + 52 = 57 characters.
        /// </summary>
        static void EndProgress() { Console.Error.Write("\r" + new string(' ', 60) + "\r"); }
        static int Done(SevenZipResult r, string ok) { EndProgress();
            // A success with exit code 1 and non-empty stderr prints a warning, and the 1 is
            // returned to the caller.
            if (r.Ok) { Console.WriteLine(ok); if (r.ExitCode == 1 && r.StdErr.Trim().Length > 0) Console.Error.WriteLine("경고: " + r.ErrorText); return r.ExitCode; }
            Console.Error.WriteLine("실패: " + r.ErrorText); return r.WrongPassword ? 3 : 2; }

        static int Add(List<string> pos)
        {
            if (pos.Count < 2) throw new ArgumentException("사용법: hzip a <압축파일> <파일/폴더...>");
            string archive = Path.GetFullPath(pos[0]);
            var inputs = pos.Skip(1).Select(Path.GetFullPath).ToList();
            // Every input is checked before the existing archive is deleted below.
            foreach (var i in inputs) if (!File.Exists(i) && !Directory.Exists(i)) throw new FileNotFoundException("찾을 수 없음: " + i);

            string lower = archive.ToLowerInvariant();
            // TrimEnd('\\') makes "C:\w\docs\" yield parent "C:\w" and name "docs".
            string workDir = Path.GetDirectoryName(inputs[0].TrimEnd('\\'));
            // If all inputs share one parent, 7za runs there with bare names, so the archive
            // stores relative paths. Otherwise full paths are passed and workDir becomes null.
            // Example: C:\w\a.txt and C:\w\docs give workDir C:\w and names a.txt and docs.
            bool same = inputs.All(p => string.Equals(Path.GetDirectoryName(p.TrimEnd('\\')), workDir, StringComparison.OrdinalIgnoreCase));
            var names = inputs.Select(p => same ? Path.GetFileName(p.TrimEnd('\\')) : p).ToList();
            if (!same) workDir = null;
            // Deleting first means 7za's "a" builds a new archive instead of adding to an old one.
            if (File.Exists(archive)) File.Delete(archive);

            // 두 겹 tar (.tar.gz 등): 7za 는 단일 스트림이라 tar → 압축
            string compress = lower.EndsWith(".tar.gz") || lower.EndsWith(".tgz") ? "gzip"
                            : lower.EndsWith(".tar.xz") || lower.EndsWith(".txz") ? "xz"
                            : lower.EndsWith(".tar.bz2") ? "bzip2" : null;
            // Compressed tar takes two passes: a plain tar is written in a temp dir, then that
            // single file is compressed into the target.
            if (compress != null)
            {
                string tmpTar = Path.Combine(Util.NewTempDir(), "data.tar");
                var a1 = new List<string> { "a", "-ttar", tmpTar, "@" + SevenZip.WriteListFile(names), "-bsp1", "-bso0", "-sccUTF-8", "-scsUTF-8", "-y" };
                SevenZipResult r1 = SevenZip.Run(a1, workDir, Progress, null);
                // A failed tar step goes through Done with an empty message, so only the failure
                // text prints.
                if (!r1.Ok) return Done(r1, "");
                // Math.Max turns level 0 into 1 for this compression pass.
                var a2 = new List<string> { "a", "-t" + compress, archive, tmpTar, "-mx=" + Math.Max(1, level), "-bsp1", "-bso0", "-sccUTF-8", "-y" };
                return Done(SevenZip.Run(a2, null, Progress, null), "만들었습니다: " + archive);
            }

            var args = new List<string> { "a" };
            // An .exe target is built as 7z with the SFX module attached.
            if (lower.EndsWith(".exe")) { args.Add("-t7z"); args.Add("-sfx" + SevenZip.SfxPath); }
            args.Add(archive);
            args.Add("@" + SevenZip.WriteListFile(names));
            // tar and wim targets get no -mx switch.
            if (!lower.EndsWith(".tar") && !lower.EndsWith(".wim")) args.Add("-mx=" + level);
            args.Add("-mmt=on");

            bool zip = lower.EndsWith(".zip");
            if (zip && enc == "utf8") args.Add("-mcu=on");
            if (zip && enc == "cp949")
            {
                // 실제 이름은 바이트열로 둔다 → 쓸 수 없는 이름이 있으면 짐작해서 깨뜨리지 말고 거부
                var all = inputs.SelectMany(p => Directory.Exists(p)
                          ? new[] { p }.Concat(Directory.EnumerateFileSystemEntries(p, "*", SearchOption.AllDirectories))
                          : new[] { p }).Select(Path.GetFileName);
                // Every name is checked, including entries nested inside folders, and the first
                // one that cannot be written stops the run before 7za starts.
                string bad = ZipNames.FirstNotCp949(all);
                if (bad != null) throw new ArgumentException("CP949 로 표현할 수 없는 이름이 있습니다: " + bad);
                // Forces code page 949 and turns the UTF-8 name flag off.
                args.Add("-mcp=949"); args.Add("-mcu=off");
            }
            if (!string.IsNullOrEmpty(password))
            {
                args.Add("-p" + password);
                // ZIP gets AES-256 unless --zipcrypto was given. 7z and .exe get header
                // encryption, which also hides the file names.
                if (zip)                                args.Add(zipCrypto ? "-mem=ZipCrypto" : "-mem=AES256");
                else if (lower.EndsWith(".7z") || lower.EndsWith(".exe")) args.Add("-mhe=on");
            }
            // The size text goes through verbatim, so "100m" becomes "-v100m".
            if (!string.IsNullOrEmpty(volume)) args.Add("-v" + volume);
            args.AddRange(new[] { "-bsp1", "-bso0", "-sccUTF-8", "-scsUTF-8", "-y" });
            return Done(SevenZip.Run(args, workDir, Progress, null), "만들었습니다: " + archive);
        }

        // ---- 풀기 / 목록 / 테스트 / 해시 ---------------------------------------
        /// <summary>열기 + 암호 시도(인자로 받은 것 → 저장된 목록) + 대화형 입력 폴백.</summary>
        static ArchiveInfo Open(string archive, out string source)
        {
            // Stays the archive itself unless it is a compressed tar.
            source = archive;
            if (Util.IsCompressedTar(archive))
            {
                string td = Util.NewTempDir();
                var r = SevenZip.Extract(archive, td, null, null, "overwrite", Progress, null); EndProgress();
                // The first file in the temp dir is taken as the inner tar, and it becomes the
                // source for every later list, test and extract.
                string inner = Directory.GetFiles(td).FirstOrDefault();
                if (!r.Ok || inner == null) throw new InvalidDataException(r.ErrorText);
                source = inner;
            }
            var candidates = new List<string>();
            if (password != null) candidates.Add(password);
            // Order: the -p password, then no password, then stored ones.
            candidates.Add(null);
            // 비밀번호 관리자는 설정에서 꺼 둘 수 있으므로, 꺼져 있으면 저장된 건 시도하지 않는다.
            if (Settings.UsePasswordManager) candidates.AddRange(PasswordStore.Load());
            ArchiveInfo info = null; SevenZipResult last = null;
            // Distinct avoids retrying a stored password that equals the -p value or null.
            foreach (string pw in candidates.Distinct())
            {
                last = SevenZip.ListRaw(source, pw);
                if (last.Ok) { info = SevenZip.ParseList(source, last.StdOut); info.Password = pw; break; }
                // A failure that is not a wrong password aborts at once instead of trying the next
                // candidate.
                if (!last.WrongPassword) throw new InvalidDataException(last.ErrorText);
            }
            // This loop ends only on success or when AskPassword throws (non-interactive mode or
            // Escape).
            while (info == null)
            {
                string pw = AskPassword(archive);
                last = SevenZip.ListRaw(source, pw);
                if (last.Ok) { info = SevenZip.ParseList(source, last.StdOut); info.Password = pw; }
            }
            // 7za list 는 암호 검사 없이 항목을 내놓음 → 파일 암호는 여기서 확정
            ArchiveEntry encrypted = info.Entries.Where(e => e.Encrypted && !e.IsDir).OrderBy(e => e.Size).FirstOrDefault();
            if (encrypted != null)
            {
                var probe = new List<string> { encrypted.Path };
                var pws = new List<string>();
                // Order: the password that opened the listing, then -p, then stored ones.
                if (info.Password != null) pws.Add(info.Password);
                if (password != null) pws.Add(password);
                if (Settings.UsePasswordManager) pws.AddRange(PasswordStore.Load());
                // Copied to a local because an out parameter cannot be used inside a lambda.
                string src = source;
                string ok = pws.Distinct().FirstOrDefault(pw => SevenZip.Test(src, pw, probe, null, null).Ok);
                while (ok == null)
                {
                    string pw = AskPassword(archive);
                    if (SevenZip.Test(src, pw, probe, null, null).Ok) ok = pw;
                    else Console.Error.WriteLine("비밀번호가 틀렸습니다.");
                }
                info.Password = ok;
            }
            return info;
        }

        static string AskPassword(string archive)
        {
            // PasswordNeeded reaches Main as exit 3.
            if (yes || Console.IsInputRedirected) throw new PasswordNeeded();
            Console.Error.Write("비밀번호 (" + Path.GetFileName(archive) + "): ");
            var sb = new StringBuilder();
            while (true)
            {
                // Keys are read without echo, so the password never shows on screen.
                ConsoleKeyInfo k = Console.ReadKey(true);
                if (k.Key == ConsoleKey.Enter) break;
                if (k.Key == ConsoleKey.Backspace) { if (sb.Length > 0) sb.Length--; continue; }
                // Escape cancels, and Main reports it as exit 2.
                if (k.Key == ConsoleKey.Escape) throw new OperationCanceledException("취소했습니다.");
                sb.Append(k.KeyChar);
            }
            // Ends the prompt line, since Enter was not echoed.
            Console.Error.WriteLine();
            return sb.ToString();
        }

        static int Extract(List<string> pos, bool smart)
        {
            if (pos.Count < 1) throw new ArgumentException("사용법: hzip x <압축파일> [풀 폴더]");
            string archive = Path.GetFullPath(pos[0]);
            // Without a destination argument, files go to the current directory.
            string baseDir = pos.Count > 1 ? Path.GetFullPath(pos[1]) : Environment.CurrentDirectory;
            string source;
            ArchiveInfo info = Open(archive, out source);

            string dest = baseDir;
            if (smart)
            {
                var tops = info.TopLevelNames();
                // Smart mode extracts in place only when there is exactly one top-level entry and
                // nothing of that name exists yet. Otherwise it uses a new, unique folder named
                // after the archive. Example: a lone "photos" folder goes into baseDir; two top
                // entries go into baseDir\<archive name>.
                bool sameDir = tops.Count == 1 && !File.Exists(Path.Combine(baseDir, tops[0])) && !Directory.Exists(Path.Combine(baseDir, tops[0]));
                if (!sameDir) dest = Util.UniquePath(Path.Combine(baseDir, Util.ArchiveBaseName(archive)));
            }
            Directory.CreateDirectory(dest);
            SevenZipResult r = SevenZip.Extract(source, dest, info.Password, null, overwrite, Progress, null);
            // The password is remembered only after a successful extraction.
            if (r.Ok) PasswordStore.Remember(info.Password);
            return Done(r, "풀었습니다: " + dest + "  (파일 " + info.FileCount + "개)");
        }

        static int Test(List<string> pos)
        {
            if (pos.Count < 1) throw new ArgumentException("사용법: hzip t <압축파일>");
            string archive = Path.GetFullPath(pos[0]);
            string source;
            ArchiveInfo info = Open(archive, out source);
            // Uses the password and source that Open settled on.
            return Done(SevenZip.Test(source, info.Password, null, Progress, null), "정상: " + Path.GetFileName(archive) + "  (파일 " + info.FileCount + "개)");
        }

        static int List(List<string> pos)
        {
            if (pos.Count < 1) throw new ArgumentException("사용법: hzip l <압축파일>");
            string archive = Path.GetFullPath(pos[0]);
            string source;
            ArchiveInfo info = Open(archive, out source);
            // The method is left out when it is empty.
            Console.WriteLine("형식: " + info.Type + (info.Method.Length > 0 ? "  방식: " + info.Method : "") + (info.AnyEncrypted ? "  (암호)" : ""));
            Console.WriteLine();
            Console.WriteLine("수정한 날짜          크기          이름");
            Console.WriteLine("------------------- ------------- ----------------------------------------");
            foreach (ArchiveEntry e in info.Entries.OrderBy(e => e.Path, StringComparer.OrdinalIgnoreCase))
                Console.WriteLine(
                    (e.Modified == DateTime.MinValue ? "" : e.Modified.ToString("yyyy-MM-dd HH:mm:ss")).PadRight(20) +
                    (e.IsDir ? "<폴더>" : e.Size.ToString("N0")).PadLeft(13) + " " + e.Path + (e.IsDir ? "\\" : ""));
            Console.WriteLine("------------------- ------------- ----------------------------------------");
            Console.WriteLine("파일 " + info.FileCount + "개, 폴더 " + info.DirCount + "개, 원본 " + Util.FormatSize(info.TotalSize));
            return 0;
        }

        static int Hash(List<string> pos)
        {
            if (pos.Count == 0) throw new ArgumentException("사용법: hzip h <파일...>");
            foreach (string f in pos)
            {
                // Each file is read once, in 1 MiB chunks, and every chunk feeds both the CRC and
                // SHA-256.
                var crc = new Crc32();
                using (var sha = SHA256.Create())
                using (FileStream fs = File.OpenRead(f))
                {
                    var buf = new byte[1024 * 1024]; int n;
                    while ((n = fs.Read(buf, 0, buf.Length)) > 0) { crc.Update(buf, n); sha.TransformBlock(buf, 0, n, null, 0); }
                    // The empty final block closes SHA-256 so that Hash can be read.
                    sha.TransformFinalBlock(buf, 0, 0);
                    // CRC prints as 8 uppercase hex digits and SHA-256 in lowercase. A missing
                    // file throws after earlier files were already printed.
                    Console.WriteLine(crc.Value.ToString("X8") + "  " + string.Concat(sha.Hash.Select(b => b.ToString("x2"))) + "  " + f);
                }
            }
            return 0;
        }
    }
}

/*
 * Wraps the 7z.exe command-line tool. Each SevenZip operation that reaches 7z.exe builds an
 * argument list, appends the shared switches from CommonArgs, and hands it to Run. Run starts the
 * process, streams progress percentages to a callback and gathers the exit code and output into a
 * SevenZipResult. Archives accepted by KoreanArchive.Handles are listed, extracted and tested by
 * KoreanArchive instead. Listing is two steps: ListRaw returns the technical (-slt) text, and
 * ParseList turns its StdOut into an ArchiveInfo. Selected item names reach 7z.exe through
 * temporary list files rather than the command line.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.IO;
using System.Threading;

namespace WelleZo
{
    /// <summary>
    /// Outcome of one 7z.exe run. Ok, WrongPassword and ErrorText are all computed from the four
    /// raw fields that Run fills in.
    /// </summary>
    public class SevenZipResult
    {
        public int ExitCode      = 0;
        public string StdOut     = "";
        public string StdErr     = "";
        public bool Cancelled;

        /// <summary>
        /// 7z.exe exits with 1 for warnings that still produce output, so 0 and 1 both count as
        /// success. Exit code 2 gives false, and so does any cancelled run regardless of its code.
        /// </summary>
        public bool Ok          { get { return !Cancelled && (ExitCode == 0 || ExitCode == 1); } }
        /// <summary>
        /// Detection relies only on the English stderr text, compared case-insensitively. A wrong
        /// password therefore goes unnoticed if 7z.exe prints neither phrase.
        /// </summary>
        public bool WrongPassword { get { return StdErr.IndexOf("Wrong password", StringComparison.OrdinalIgnoreCase) >= 0
                                              || StdErr.IndexOf("encrypted archive", StringComparison.OrdinalIgnoreCase) >= 0; } }
        /// <summary>
        /// Messages are checked in priority order: cancellation, then a wrong password, then the
        /// stderr text. If stderr is blank, the exit code number is put after a fixed prefix
        /// instead.
        /// </summary>
        public string ErrorText {
            get {
                if (Cancelled) return "사용자가 취소했습니다.";
                var t = StdErr.Trim();
                if (WrongPassword) return "비밀번호가 올바르지 않습니다.";
                if (t.Length == 0) t = "오류 코드 " + ExitCode;
                // Trims each stderr line, drops blank lines and duplicates, and keeps at most the
                // first 15 before translating.
                var lines = t.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).Distinct().Take(15);
                return Translate(string.Join("\n", lines));
            }
        }
        /// <summary>
        /// Substring replacement, so known English 7z messages are translated wherever they appear
        /// inside a line, and unknown text passes through unchanged.
        /// </summary>
        static string Translate(string s)
        {
            return s.Replace("Cannot open the file as archive", "압축 파일로 열 수 없습니다")
                    .Replace("Unexpected end of archive", "압축 파일이 손상되었거나 일부가 없습니다")
                    .Replace("Data Error", "데이터 오류")
                    .Replace("CRC Failed", "CRC 오류")
                    .Replace("The system cannot find the file specified.", "파일을 찾을 수 없습니다.")
                    .Replace("There are some data after the end of the payload data", "압축 데이터 뒤에 추가 데이터가 있습니다");
        }
    }

    public static class SevenZip
    {
        // 7z.exe 경로 (앱 폴더, 없으면 engine 폴더)
        public static string ExePath
        {
            get
            {
                var p = Path.Combine(Util.AppDir, "7z.exe");
                if (File.Exists(p)) return p;
                // This fallback path is returned even when the file does not exist there; Run
                // detects that and returns exit code -1 without starting a process.
                p = Path.Combine(Util.AppDir, "engine", "7z.exe");
                return p;
            }
        }
        /// <summary>
        /// Looks for the SFX module beside whichever 7z.exe location ExePath resolved to.
        /// </summary>
        public static string SfxPath { get { return Path.Combine(Path.GetDirectoryName(ExePath), "7z.sfx"); } }

        public const string NoPassword = "\x01HZ";
        /// <summary>
        /// An empty or null password is replaced by the NoPassword constant, so -p always carries a
        /// value.
        /// </summary>
        public static string PwArg(string pw) { return "-p" + (string.IsNullOrEmpty(pw) ? NoPassword : pw); }

        // 임시 목록파일 작성(UTF-8, BOM 없음; -scsUTF-8 과 함께 사용)
        public static string WriteListFile(IEnumerable<string> items)
        {
            // Eight hex characters from a new GUID make the name unique within TempRoot.
            string f = Path.Combine(Util.TempRoot, "list_" + Guid.NewGuid().ToString("N").Substring(0,8) + ".txt");
            File.WriteAllLines(f, items, new UTF8Encoding(false));
            return f;
        }

        // ── 실행
        static readonly Regex progRx = new Regex(@"^\s*(\d{1,3})%(?:\s+\d+)?(?:\s+[A-Z=+\-]\s+(.*))?", RegexOptions.Compiled);

        public static SevenZipResult Run(IList<string> args, string workDir, Action<int,string> progress, Func<bool> cancelled)
        {
            // Each argument goes through Util.QuoteArg and is then joined with single spaces into
            // one command line.
            var psi = new ProcessStartInfo(ExePath, string.Join(" ", args.Select(Util.QuoteArg)));
            psi.UseShellExecute = false;
            psi.CreateNoWindow  = true;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError  = true;
            psi.RedirectStandardInput  = true;
            psi.StandardOutputEncoding = Encoding.UTF8;
            psi.StandardErrorEncoding  = Encoding.UTF8;
            if (workDir != null) psi.WorkingDirectory = workDir;
            var res = new SevenZipResult();
            // The existence check runs before Process.Start, so a missing engine yields exit code
            // -1 with the path in StdErr rather than an exception.
            if (!File.Exists(ExePath)) { res.ExitCode = -1; res.StdErr = "압축 엔진(7z.exe)을 찾을 수 없습니다: " + ExePath; return res; }

            using (var p = Process.Start(psi))
            {
                // Closing stdin means any input prompt from 7z.exe reads end-of-stream instead of
                // waiting forever.
                p.StandardInput.Close();
                var err = new StringBuilder();
                // stderr is drained on its own thread. This keeps a full stderr pipe from blocking
                // 7z.exe while stdout is being read.
                var tErr = new Thread(() => { try { err.Append(p.StandardError.ReadToEnd()); } catch {} }) { IsBackground = true };
                tErr.Start();

                var outBuf = new StringBuilder();
                var tOut = new Thread(() =>
                {
                    var lineBuf = new StringBuilder();
                    var sr = p.StandardOutput;
                    var ch = new char[512];
                    int n;
                    try
                    {
                        while ((n = sr.Read(ch, 0, ch.Length)) > 0)
                        {
                            // Without a progress callback, stdout is kept whole. With one, stdout
                            // is only parsed and never stored, so StdOut comes back empty.
                            if (progress == null) { outBuf.Append(ch, 0, n); continue; }
                            for (int k = 0; k < n; k++)
                            {
                                char c = ch[k];
                                // 7z.exe redraws its progress line with CR and backspaces. Each of
                                // these characters therefore ends one fragment, and consecutive
                                // separators produce no empty fragments.
                                if (c == '\r' || c == '\n' || c == '\b')
                                {
                                    if (lineBuf.Length > 0) { ParseProgress(lineBuf.ToString(), progress); lineBuf.Clear(); }
                                }
                                else lineBuf.Append(c);
                            }
                        }
                    }
                    catch {}
                }) { IsBackground = true };
                tOut.Start();

                // Polls every 100 ms so the cancelled callback is checked while the process runs.
                // After a kill, it waits for the actual exit so that ExitCode can be read.
                while (!p.WaitForExit(100))
                {
                    if (cancelled != null && cancelled())
                    {
                        try { p.Kill(); } catch {}
                        res.Cancelled = true;
                        p.WaitForExit();
                        break;
                    }
                }
                // The joins are capped at 3 seconds each, so a stuck reader cannot hold up the
                // result.
                tOut.Join(3000); tErr.Join(3000);
                res.ExitCode = p.ExitCode;
                res.StdOut   = outBuf.ToString();
                res.StdErr   = err.ToString();
                // 7z.exe exits with 255 when the user stops the operation, so that code also
                // counts as cancelled.
                if (res.ExitCode == 255) res.Cancelled = true;
            }
            return res;
        }

        /// <summary>
        /// Parses one fragment. For example, "  45% 12 + docs\a.txt" reports 45 with "docs\a.txt",
        /// while "  7%" reports 7 with a null file name. Fragments without a leading percentage are
        /// ignored.
        /// </summary>
        static void ParseProgress(string s, Action<int,string> progress)
        {
            var m = progRx.Match(s);
            if (!m.Success) return;
            string file = m.Groups[2].Success ? m.Groups[2].Value.Trim() : null;
            progress(int.Parse(m.Groups[1].Value), file);
        }

        // ── 항상 붙이는 공통 인수
        static List<string> CommonArgs(string archive)
        {
            // UTF-8 is set for console output and for list files to match WriteListFile; -y
            // answers every prompt with yes.
            var a = new List<string> { "-sccUTF-8", "-scsUTF-8", "-y" };
            int cp = Settings.CodePage;
            string ext = Path.GetExtension(archive).ToLowerInvariant();
            // For ZIP archives a code page of 0 means auto-detect from the archive. -mcp is added
            // only when the final value is positive, and never for other formats.
            if (ext == ".zip" && cp == 0) cp = ZipNames.Detect(archive);
            if (cp > 0 && ext == ".zip") a.Add("-mcp=" + cp);      // ZIP 내 파일명 코드페이지
            return a;
        }

        // ── 목록
        public static SevenZipResult ListRaw(string archive, string password)
        {
            if (KoreanArchive.Handles(archive)) return KoreanArchive.List(archive);
            var a = new List<string> { "l", "-slt", archive, PwArg(password) };
            a.AddRange(CommonArgs(archive));
            return Run(a, null, null, null);
        }

        public static ArchiveInfo ParseList(string archive, string stdout)
        {
            var info = new ArchiveInfo { FilePath = archive };
            // 7z -slt prints archive properties first, then a "----------" line, then one
            // blank-line-separated block of "Key = Value" lines per entry.
            var lines = stdout.Replace("\r", "").Split('\n');
            int i = 0;
            for (; i < lines.Length; i++)
            {
                if (lines[i] == "----------") break;
                string l = lines[i];
                int eq = l.IndexOf(" = ");
                if (eq < 0) continue;
                string k = l.Substring(0, eq), v = l.Substring(eq + 3);
                if (k == "Type") info.Type = v;
                else if (k == "Method") info.Method = v;
                else if (k == "Solid") info.Solid = (v == "+");
                else if (k == "Physical Size") long.TryParse(v, out info.PhysicalSize);
                else if (k == "Comment") info.Comment = v;
            }
            // Skips the separator line. If no separator was found, i moves past the end and no
            // entries are read.
            i++;
            ArchiveEntry cur = null;
            for (; i < lines.Length; i++)
            {
                string l = lines[i];
                if (l.Length == 0) { cur = null; continue; }
                // Comment= 뒤에 내용이 있으면 "Comment = x", 비었으면 "Comment ="
                int eq = l.IndexOf(" = ");
                if (eq < 0)
                {
                    if (!l.EndsWith(" =")) continue;
                    // Handles an empty value. For "Comment =" (length 9), eq becomes 7, k is
                    // "Comment", and because eq+3 = 10 exceeds the length, v is empty.
                    eq = l.Length - 2;
                }
                string k = l.Substring(0, eq), v = (eq + 3 <= l.Length) ? l.Substring(eq + 3) : "";
                if (k == "Path")
                {
                    // Forward slashes are normalized and edge backslashes trimmed, so "a/b/"
                    // becomes "a\b" with Name "b". An empty path is still tracked in cur but never
                    // added to Entries.
                    cur = new ArchiveEntry { Path = v.Replace('/', '\\').Trim('\\') };
                    cur.Name = cur.Path.Substring(cur.Path.LastIndexOf('\\') + 1);
                    if (cur.Path.Length > 0) info.Entries.Add(cur);
                    continue;
                }
                if (cur == null) continue;
                switch (k)
                {
                    case "Folder": if (v == "+") cur.IsDir = true; break;
                    case "Attributes": if (v.StartsWith("D")) cur.IsDir = true; break;
                    case "Size": long.TryParse(v, out cur.Size); break;
                    // Packed is assigned only when parsing succeeds, whereas a failed Size parse
                    // sets Size to 0.
                    case "Packed Size": { long p; if (long.TryParse(v, out p)) cur.Packed = p; break; }
                    case "Modified":
                        DateTime dt;
                        // Only the first 19 characters are parsed, so any fractional seconds that
                        // follow are ignored.
                        if (v.Length >= 19 && DateTime.TryParseExact(v.Substring(0,19), "yyyy-MM-dd HH:mm:ss",
                            System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out dt))
                            cur.Modified = dt;
                        break;
                    case "CRC": cur.Crc = v; break;
                    case "Encrypted": cur.Encrypted = (v == "+"); break;
                    case "Method": cur.Method = v; break;
                }
            }
            info.BuildTree();
            return info;
        }

        // ── 추출
        public static SevenZipResult Extract(string archive, string dest, string password, IList<string> items, string overwrite, Action<int,string> progress, Func<bool> cancelled)
        {
            if (KoreanArchive.Handles(archive)) return KoreanArchive.Extract(archive, dest, password, items, overwrite, progress, cancelled);
            var a = new List<string> { "x", archive, "-o" + dest, PwArg(password), "-bsp1", "-bso0" };
            // "overwrite" maps to -aoa and "skip" to -aos; any other value, null included, maps to
            // -aou, which renames the extracted file instead.
            a.Add(overwrite=="overwrite"?"-aoa": overwrite=="skip"?"-aos": "-aou");
            a.AddRange(CommonArgs(archive));
            // -spd turns off wildcard matching, so names in the list file are matched literally.
            // Without items the whole archive is processed.
            if (items != null && items.Count > 0) { a.Add("-spd"); a.Add("@" + WriteListFile(items)); }
            return Run(a, null, progress, cancelled);
        }

        // ── 검사
        public static SevenZipResult Test(string archive, string password, IList<string> items, Action<int,string> progress, Func<bool> cancelled)
        {
            if (KoreanArchive.Handles(archive)) return KoreanArchive.Test(archive, password, items, progress, cancelled);
            var a = new List<string> { "t", archive, PwArg(password), "-bsp1", "-bso0" };
            a.AddRange(CommonArgs(archive));
            if (items != null && items.Count > 0) { a.Add("-spd"); a.Add("@" + WriteListFile(items)); }
            return Run(a, null, progress, cancelled);
        }

        // ── 삭제 / 이름 바꾸기
        public static SevenZipResult Delete(string archive, string password, IList<string> items, Action<int,string> progress, Func<bool> cancelled)
        {
            // -bsp1 sends progress to stdout for ParseProgress and -bso0 silences the normal
            // messages. Unlike extract and test, the password is passed only when one is given.
            var a = new List<string> { "d", archive, "-spd", "@" + WriteListFile(items), "-bsp1", "-bso0" };
            if (!string.IsNullOrEmpty(password)) a.Add("-p" + password);
            a.AddRange(CommonArgs(archive));
            return Run(a, null, progress, cancelled);
        }
        public static SevenZipResult Rename(string archive, string password, IList<KeyValuePair<string,string>> pairs)
        {
            var a = new List<string> { "rn", archive, "-spd" };
            var flat = new List<string>();
            // The 7z rn list file alternates lines, old name then new name, for each pair in
            // order.
            foreach (var p in pairs) { flat.Add(p.Key); flat.Add(p.Value); }
            a.Add("@" + WriteListFile(flat));
            if (!string.IsNullOrEmpty(password)) a.Add("-p" + password);
            a.AddRange(CommonArgs(archive));
            return Run(a, null, null, null);
        }
    }
}

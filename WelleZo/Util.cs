/*
 * Collects small helpers shared across the program: a cached application icon, font and glyph
 * factories, size and command-line formatting, a per-process temporary folder, archive file-name
 * rules, and file moves and deletions. The temporary-folder state sits behind one lock, and after
 * CleanupTemp the next TempRoot read creates the folder again. The name rules work together:
 * IsUpdatable asks ArchiveVolumes whether a path stands alone, and ArchiveBaseName strips volume
 * and compound-tar suffixes of the kinds that IsArchive and ArchiveVolumes recognise.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Text;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace WelleZo
{
    /// <summary>여러 곳에서 쓰는 작은 도구 모음.</summary>
    internal static class Util
    {
        public static string AppDir { get { return AppDomain.CurrentDomain.BaseDirectory; } }

        private static Icon appIcon;
        public static Icon AppIcon
        {
            get
            {
                // Extraction failures are swallowed and SystemIcons.Application is used instead;
                // the result is cached, so later reads return the same Icon.
                if (appIcon == null)
                {
                    try { appIcon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
                    if (appIcon == null) appIcon = SystemIcons.Application;
                }
                return appIcon;
            }
        }

        // 한국어 Windows 의 UI 글꼴 (맑은 고딕)
        public static Font UiFont(float size) { return new Font("Malgun Gothic", size); }
        /// <summary>
        /// Like UiFont, each call returns a new Font that the caller owns and disposes.
        /// </summary>
        public static Font UiFontBold(float size) { return new Font("Malgun Gothic", size, FontStyle.Bold); }

        // Segoe MDL2 Assets 글꼴의 기호 하나를 size×size 그림으로
        public static Bitmap Glyph(char c, int size, Color color)
        {
            // The glyph is drawn at 80 % of the box in pixels and centred, which leaves a margin;
            // size 16 gives a 12.8 px font in a 16×16 bitmap. The Bitmap belongs to the caller.
            var bmp = new Bitmap(size, size);
            using (var g = Graphics.FromImage(bmp))
            using (var font = new Font("Segoe MDL2 Assets", size * 0.8f, GraphicsUnit.Pixel))
            using (var brush = new SolidBrush(color))
            using (var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
            {
                g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
                g.DrawString(c.ToString(), font, brush, new RectangleF(0, 0, size, size), sf);
            }
            return bmp;
        }

        public static string FormatSize(long bytes)
        {
            // Below 1024 the raw count is shown with no decimals; otherwise the value is divided
            // by 1024 until it is under 1024 or TB is reached, so very large sizes stay in TB.
            if (bytes < 1024) return bytes + " B";
            string[] units = { "KB", "MB", "GB", "TB" };
            double v = bytes / 1024.0;
            int i = 0;
            while (v >= 1024 && i < units.Length - 1) { v /= 1024; i++; }
            // Fewer decimals as the number grows: 1536 bytes gives 1.5 and "1.5 KB", 12.34 MB
            // prints "12.3 MB" and 150 MB prints "150 MB".
            return v.ToString(v < 10 ? "0.##" : v < 100 ? "0.#" : "0") + " " + units[i];
        }

        // Windows 명령줄 규칙으로 인수 하나를 감싼다.
        public static string QuoteArg(string a)
        {
            // Non-empty text with no space, tab or quote is returned unchanged; an empty string
            // must become "" or it would vanish from the command line.
            if (a.Length > 0 && a.IndexOfAny(new[] { ' ', '\t', '"' }) < 0) return a;
            var sb = new StringBuilder("\"");
            int slashes = 0;
            foreach (char ch in a)
            {
                // Backslashes are counted rather than written, because their meaning depends on
                // what follows: before a quote each one is doubled and one more escapes the quote,
                // elsewhere they stay literal.
                if (ch == '\\') { slashes++; continue; }
                sb.Append('\\', ch == '"' ? slashes * 2 + 1 : slashes);
                slashes = 0;
                sb.Append(ch);
            }
            // Trailing backslashes stand just before the closing quote, so they are doubled; the
            // input a "b\ becomes "a \"b\\".
            sb.Append('\\', slashes * 2);
            return sb.Append('"').ToString();
        }

        // ── 임시 폴더 (프로세스마다 하나, 끝날 때 지운다)
        private static string tempRoot;
        private static readonly object tempLock = new object();
        public static string TempRoot
        {
            get
            {
                lock (tempLock)
                {
                    if (tempRoot == null)
                    {
                        // The folder name carries the process id, so separate instances get
                        // separate roots.
                        tempRoot = Path.Combine(Path.GetTempPath(), "WelleZo_" + Process.GetCurrentProcess().Id);
                        Directory.CreateDirectory(tempRoot);
                    }
                    return tempRoot;
                }
            }
        }

        public static string NewTempDir()
        {
            // Each call makes a new subfolder named by the first 8 hex digits of a GUID.
            string d = Path.Combine(TempRoot, Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(d);
            return d;
        }

        public static void CleanupTemp()
        {
            lock (tempLock)
            {
                if (tempRoot == null) return;
                // Delete failures are ignored and the field is still cleared, so the next TempRoot
                // read recreates the same process-id path.
                try { Directory.Delete(tempRoot, true); } catch { }
                tempRoot = null;
            }
        }

        public static string DataDir
        {
            get
            {
                // Computed on every access; CreateDirectory does nothing when the folder already
                // exists.
                string d = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "WelleZo");
                Directory.CreateDirectory(d);
                return d;
            }
        }

        public static void Error(IWin32Window owner, string message)
        {
            MessageBox.Show(owner, message, "WelleZo", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        // ── 압축 파일 이름
        public static readonly string[] ArchiveExts =
        {
            ".zip", ".7z", ".rar", ".tar", ".gz", ".tgz", ".bz2", ".tbz2", ".tbz", ".xz", ".txz", ".lzma",
            ".z", ".cab", ".arj", ".lzh", ".iso", ".wim", ".egg", ".alz"
        };

        public static bool IsArchive(string path)
        {
            // The lowercased extension is matched against ArchiveExts, whose entries therefore
            // must be lowercase. Numbered volumes count only as their first part: "a.zip.001" and
            // "a.part01.rar" match, "a.002" does not, and any other .rar name passes through the
            // extension list.
            string n = Path.GetFileName(path).ToLowerInvariant();
            return ArchiveExts.Contains(Path.GetExtension(n)) || Regex.IsMatch(n, @"\.(001|part0*1\.rar)$");
        }

        public static bool IsCompressedTar(string path)
        {
            // Matches the end of the whole path and ignores case; a lone ".gz" is not treated as a
            // tar.
            return Regex.IsMatch(path, @"\.(tar\.(gz|xz|bz2)|tgz|txz|tbz2|tbz)$", RegexOptions.IgnoreCase);
        }

        public static bool IsUpdatable(string path)
        {
            // Only these four types qualify, and only when ArchiveVolumes finds no other pieces;
            // "a.zip" with "a.z01" beside it yields two volumes and is not updatable.
            return Regex.IsMatch(path, @"\.(7z|zip|tar|wim)$", RegexOptions.IgnoreCase) && ArchiveVolumes(path).Count == 1;
        }

        public static string ArchiveBaseName(string path)
        {
            string n = Path.GetFileName(path);
            // The lazy prefix takes the shortest start for which one suffix form matches to the
            // end. So "my.data.egg" gives "my.data", "a.tar.gz" gives "a", and "a.7z.001" gives
            // "a" through the optional inner extension. A name with no dot fails the match and is
            // returned whole.
            var m = Regex.Match(n, @"^(.+?)(\.part\d+\.rar|\.tar\.(gz|xz|bz2)|(\.[^.]+)?\.\d{3}|\.[^.]+)$", RegexOptions.IgnoreCase);
            return m.Success ? m.Groups[1].Value : n;
        }

        // 분할 압축 파일의 모든 조각 (주어진 조각부터 차례로)
        public static List<string> ArchiveVolumes(string path)
        {
            var list = new List<string>();
            string dir = Path.GetDirectoryName(path) ?? "", name = Path.GetFileName(path);
            Match m = Regex.Match(name, @"^(.*\.part)(\d+)(\.rar)$", RegexOptions.IgnoreCase);
            // The empty third group keeps Groups[3] valid, so both name forms are rebuilt by the
            // same concatenation below.
            if (!m.Success) m = Regex.Match(name, @"^(.*\.)(\d{3})()$");
            if (m.Success)
            {
                // The digit width is kept, so "part01" continues as "part02" and "001" as "002".
                int width = m.Groups[2].Length;
                // Counting starts at the given volume, not at 1, and stops at the first missing
                // file; a.7z.002 gives a.7z.002, a.7z.003 and so on.
                for (int i = int.Parse(m.Groups[2].Value); ; i++)
                {
                    string p = Path.Combine(dir, m.Groups[1].Value + i.ToString("D" + width) + m.Groups[3].Value);
                    if (!File.Exists(p)) break;
                    list.Add(p);
                }
            }
            else if (name.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
            {
                // Split zips keep their pieces as .z01, .z02 beside the .zip, and the .zip itself
                // is appended after them, giving for example [a.z01, a.z02, a.zip].
                for (int i = 1; File.Exists(Path.ChangeExtension(path, ".z" + i.ToString("D2"))); i++)
                    list.Add(Path.ChangeExtension(path, ".z" + i.ToString("D2")));
            }
            // The given path is added when it is not a numbered volume, and also when that
            // numbered volume does not exist, so the returned list has at least one entry.
            if (list.Count == 0 || !m.Success) list.Add(path);
            return list;
        }

        // ── 파일과 폴더
        public static string UniquePath(string path)
        {
            // Suffixes start at " (2)": "a.txt" becomes "a (2).txt", then "a (3).txt", and files
            // and folders both count as taken.
            if (!File.Exists(path) && !Directory.Exists(path)) return path;
            string dir = Path.GetDirectoryName(path), name = Path.GetFileNameWithoutExtension(path), ext = Path.GetExtension(path);
            for (int i = 2; ; i++)
            {
                string p = Path.Combine(dir, name + " (" + i + ")" + ext);
                if (!File.Exists(p) && !Directory.Exists(p)) return p;
            }
        }

        public static long PathSize(string path)
        {
            try
            {
                // A missing path makes EnumerateFiles throw, and any error, even one unreadable
                // file deep in a tree, turns the whole result into 0.
                if (File.Exists(path)) return new FileInfo(path).Length;
                return Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories).Sum(f => new FileInfo(f).Length);
            }
            catch { return 0; }
        }

        // path 를 folder 안으로 옮긴다. 같은 이름의 파일은 바꾸고, 폴더는 합친다.
        public static void MoveInto(string path, string folder)
        {
            // Trailing separators are trimmed first, because GetFileName of "dir\" is empty.
            string dst = Path.Combine(folder, Path.GetFileName(path.TrimEnd('\\', '/')));
            // Folder onto folder merges: each entry is moved in recursively, then the emptied
            // source is removed.
            if (Directory.Exists(path) && Directory.Exists(dst))
            {
                foreach (var p in Directory.GetFileSystemEntries(path)) MoveInto(p, dst);
                Directory.Delete(path, true);
                return;
            }
            // An existing file at the destination is deleted first, because File.Move and
            // Directory.Move do not overwrite.
            if (File.Exists(dst)) File.Delete(dst);
            if (Directory.Exists(path)) Directory.Move(path, dst);
            else File.Move(path, dst);
        }

        public static void OpenFolder(string folder, string select)
        {
            // With select, Explorer opens the containing folder with that item highlighted;
            // otherwise the folder itself opens. Start failures are ignored.
            string args = select != null ? "/select,\"" + select + "\"" : QuoteArg(folder);
            try { Process.Start(new ProcessStartInfo("explorer.exe", args) { UseShellExecute = false }); }
            catch { }
        }

        // 휴지통으로. shell32 가 없으면 그냥 지운다.
        public static void RecycleFile(string path)
        {
            try
            {
                // pFrom is a list of names ended by an extra null, hence the two appended null
                // characters; the return code is not checked.
                var op = new SHFILEOPSTRUCT
                {
                    wFunc = 3,                                              // FO_DELETE
                    pFrom = Path.GetFullPath(path) + "\0\0",
                    fFlags = 0x40 | 0x10 | 0x4 | 0x400                      // ALLOWUNDO, NOCONFIRMATION, SILENT, NOERRORUI
                };
                SHFileOperation(ref op);
            }
            catch (Exception e) when (e is DllNotFoundException || e is EntryPointNotFoundException)
            {
                // Reached only when shell32 or its entry point is missing; the item is then
                // deleted permanently, folders recursively.
                if (Directory.Exists(path)) Directory.Delete(path, true);
                else if (File.Exists(path)) File.Delete(path);
            }
        }

        /// <summary>
        /// Field order and types follow the native wide-character SHFILEOPSTRUCT, so the marshaller
        /// lays it out the way shell32 reads it.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct SHFILEOPSTRUCT
        {
            public IntPtr hwnd;
            public uint wFunc;
            public string pFrom, pTo;
            public ushort fFlags;
            public bool fAnyOperationsAborted;
            public IntPtr hNameMappings;
            public string lpszProgressTitle;
        }

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern int SHFileOperation(ref SHFILEOPSTRUCT op);
    }
}

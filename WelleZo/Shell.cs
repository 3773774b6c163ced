/*
 * Windows shell helpers. ShellIcons asks shell32 for a file icon and type name from the name
 * alone, so the file need not exist. ShellIntegration writes and removes the Explorer context
 * menus and the file association under the current user's classes key. Register writes the menus
 * and the association independently, and Unregister removes both.
 */
using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32;

namespace WelleZo
{
    /// <summary>탐색기의 파일 아이콘과 종류 이름.</summary>
    internal static class ShellIcons
    {
        /// <summary>
        /// Set once any shell call throws, after which Query returns false without calling. Get
        /// then returns null and TypeName falls back.
        /// </summary>
        private static bool failed;             // 쉘이 없으면 한 번만 시도한다

        public static Icon Get(string name, bool isDir, bool small)
        {
            SHFILEINFO fi;
            if (!Query(name, isDir, 0x100 | (small ? 0x1u : 0x0u), out fi) || fi.hIcon == IntPtr.Zero) return null;   // SHGFI_ICON, SMALLICON
            // Clone gives a managed copy, so the shell's handle can be destroyed right away.
            var icon = (Icon)Icon.FromHandle(fi.hIcon).Clone();
            DestroyIcon(fi.hIcon);
            return icon;
        }

        public static string TypeName(string name, bool isDir)
        {
            SHFILEINFO fi;
            if (Query(name, isDir, 0x400, out fi) && !string.IsNullOrEmpty(fi.szTypeName)) return fi.szTypeName;   // SHGFI_TYPENAME
            if (isDir) return "파일 폴더";
            string ext = Path.GetExtension(name).TrimStart('.').ToUpperInvariant();
            // For example, "report.pdf" gives "PDF 파일", and a name with no extension gives "파일".
            return ext.Length > 0 ? ext + " 파일" : "파일";
        }

        private static bool Query(string name, bool isDir, uint flags, out SHFILEINFO fi)
        {
            fi = new SHFILEINFO();
            if (failed) return false;
            try
            {
                uint attr = isDir ? 0x10u : 0x80u;                                  // DIRECTORY : NORMAL
                // Flag 0x10 makes the shell use the name's extension and attr instead of looking
                // on disk.
                return SHGetFileInfo(name, attr, ref fi, (uint)Marshal.SizeOf(fi), flags | 0x10) != IntPtr.Zero;   // SHGFI_USEFILEATTRIBUTES
            }
            catch { failed = true; return false; }
        }

        /// <summary>
        /// The layout must match the native structure, including the fixed 260- and 80-character
        /// buffers.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct SHFILEINFO
        {
            public IntPtr hIcon;
            public int iIcon;
            public uint dwAttributes;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string szDisplayName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)] public string szTypeName;
        }

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr SHGetFileInfo(string path, uint attr, ref SHFILEINFO fi, uint size, uint flags);

        [DllImport("user32.dll")]
        private static extern bool DestroyIcon(IntPtr h);
    }

    internal static partial class Taskbar
    {
        /// <summary>
        /// Creating it with new creates the COM object registered under this class id.
        /// </summary>
        [ComImport, Guid("56FDF344-FD6D-11d0-958A-006097C9A090"), ClassInterface(ClassInterfaceType.None)]
        private class TaskbarInstance { }
    }

    /// <summary>탐색기 메뉴와 파일 연결. 현재 사용자(HKCU\Software\Classes)에만 쓴다.</summary>
    internal static class ShellIntegration
    {
        private const string Classes = @"Software\Classes\";
        private const string ProgId = "WelleZo.Archive";
        private static readonly string[,] FileVerbs =
        {
            { "x-smart", "알아서 풀기" }, { "x-here", "여기에 풀기" }, { "x-folder", "압축 파일 이름 폴더에 풀기" },
            { "x-dialog", "풀기..." }, { "test", "압축 파일 테스트" }, { "repair", "손상된 압축 파일 복구" }, { "convert", "형식 변환..." }
        };
        private static readonly string[,] AnyVerbs =
        {
            { "c-dialog", "압축하기..." }, { "c-zip", "ZIP 으로 압축" }, { "c-7z", "7Z 로 압축" }, { "hash", "해시 계산" }
        };

        /// <summary>
        /// The path is quoted so that command lines still work when it contains spaces.
        /// </summary>
        private static string Exe { get { return "\"" + Application.ExecutablePath + "\""; } }

        public static void Register(bool menu, bool assoc)
        {
            if (menu)
            {
                // Files get both verb groups, while folders get only AnyVerbs.
                AddMenu(@"*\shell\WelleZo", FileVerbs, AnyVerbs);
                AddMenu(@"Directory\shell\WelleZo", AnyVerbs);
            }
            if (!assoc) return;
            // The ProgId carries the open command, and each extension's default value is then
            // pointed at it.
            using (var k = Registry.CurrentUser.CreateSubKey(Classes + ProgId))
            {
                k.SetValue("", "WelleZo 압축 파일");
                using (var c = k.CreateSubKey(@"shell\open\command")) c.SetValue("", Exe + " \"%1\"");
            }
            foreach (var ext in Util.ArchiveExts)
                using (var k = Registry.CurrentUser.CreateSubKey(Classes + ext)) k.SetValue("", ProgId);
        }

        /// <summary>
        /// Writes a cascading submenu, with MUIVerb as its label and an empty SubCommands, and one
        /// subkey per verb under shell. n runs on across groups, so on the file menu the key names
        /// run from "00x-smart" to "10hash" in array order. Each command is the exe, then /verb,
        /// then the quoted target path.
        /// </summary>
        private static void AddMenu(string key, params string[][,] groups)
        {
            using (var k = Registry.CurrentUser.CreateSubKey(Classes + key))
            {
                k.SetValue("MUIVerb", "WelleZo");
                k.SetValue("SubCommands", "");
                int n = 0;
                foreach (var verbs in groups)
                    for (int i = 0; i < verbs.GetLength(0); i++, n++)
                        using (var v = k.CreateSubKey(@"shell\" + n.ToString("D2") + verbs[i, 0]))
                        {
                            v.SetValue("MUIVerb", verbs[i, 1]);
                            using (var c = v.CreateSubKey("command")) c.SetValue("", Exe + " /" + verbs[i, 0] + " \"%1\"");
                        }
            }
        }

        public static void Unregister()
        {
            // With false, DeleteSubKeyTree does not throw when the key is already gone.
            foreach (var key in new[] { @"*\shell\WelleZo", @"Directory\shell\WelleZo", ProgId })
                Registry.CurrentUser.DeleteSubKeyTree(Classes + key, false);
            foreach (var ext in Util.ArchiveExts)
                using (var k = Registry.CurrentUser.OpenSubKey(Classes + ext, true))
                {
                    // Only extensions still pointing at this ProgId are touched, so other
                    // programs' associations are left as they are.
                    if (k == null || (k.GetValue("") as string) != ProgId) continue;
                    k.DeleteValue("");
                    // The extension key itself is removed only when nothing else is left in it.
                    if (k.ValueCount == 0 && k.SubKeyCount == 0) Registry.CurrentUser.DeleteSubKeyTree(Classes + ext, false);
                }
        }
    }
}

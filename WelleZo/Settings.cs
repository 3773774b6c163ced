/*
 * Keeps settings in a key=value INI file under Util.DataDir. The file is loaded lazily into a
 * case-insensitive dictionary on first access and written back only by Save. Setters change memory
 * only; AddRecent is the only shown member that saves. PasswordStore keeps remembered passwords
 * newest first, at most 200, as newline-separated text encrypted with DPAPI for the current user.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

namespace WelleZo
{
    /// <summary>설정 INI 파일.</summary>
    internal static class Settings
    {
        private static Dictionary<string, string> values;
        private static bool unreadable;     // 파일을 읽지 못했으면 저장해서 나머지 설정을 지우지 않는다
        private static string FilePath { get { return Path.Combine(Util.DataDir, "settings.ini"); } }

        private static void Load()
        {
            if (values != null) return;
            values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                if (File.Exists(FilePath))
                    foreach (var line in File.ReadAllLines(FilePath, Encoding.UTF8))
                    {
                        int eq = line.IndexOf('=');
                        // Lines with no '=' or a leading '=' are skipped. Keys are trimmed but
                        // values are kept as written, and a later duplicate key overwrites an
                        // earlier one.
                        if (eq > 0) values[line.Substring(0, eq).Trim()] = line.Substring(eq + 1);
                    }
            }
            catch { unreadable = true; }
        }

        public static void Save()
        {
            Load();
            // Save does nothing after a failed read, so a file that could not be read is not
            // replaced by defaults alone.
            if (unreadable) return;
            try { File.WriteAllLines(FilePath, values.Select(kv => kv.Key + "=" + kv.Value), Encoding.UTF8); }
            catch { }
        }

        public static string Get(string key, string def) { Load(); string v; return values.TryGetValue(key, out v) ? v : def; }
        public static void Set(string key, string value) { Load(); values[key] = value; }
        /// <summary>
        /// Only "1" reads as true; any other stored text means false.
        /// </summary>
        public static bool GetBool(string key, bool def) { return Get(key, def ? "1" : "0") == "1"; }
        public static void SetBool(string key, bool v) { Set(key, v ? "1" : "0"); }
        /// <summary>
        /// A missing or unparsable value returns def.
        /// </summary>
        public static int GetInt(string key, int def) { int v; return int.TryParse(Get(key, ""), out v) ? v : def; }

        // 주요 설정값
        public static bool OpenFolderAfterExtract { get { return GetBool("OpenFolderAfterExtract", true); } set { SetBool("OpenFolderAfterExtract", value); } }
        public static bool DeleteArchiveAfterExtract { get { return GetBool("DeleteArchiveAfterExtract", false); } set { SetBool("DeleteArchiveAfterExtract", value); } }
        public static bool OpenFolderAfterCompress { get { return GetBool("OpenFolderAfterCompress", false); } set { SetBool("OpenFolderAfterCompress", value); } }
        public static int CodePage { get { return GetInt("CodePage", 0); } set { Set("CodePage", value.ToString()); } }
        public static string Overwrite { get { return Get("Overwrite", "rename"); } set { Set("Overwrite", value); } }
        public static string DefaultFormat { get { return Get("DefaultFormat", "zip"); } set { Set("DefaultFormat", value); } }
        public static int DefaultLevel { get { return GetInt("DefaultLevel", 5); } set { Set("DefaultLevel", value.ToString()); } }
        public static bool UsePasswordManager { get { return GetBool("UsePasswordManager", true); } set { SetBool("UsePasswordManager", value); } }
        public static bool ZipUtf8 { get { return GetBool("ZipUtf8", false); } set { SetBool("ZipUtf8", value); } }
        /// <summary>
        /// The whole list is stored as one '|'-separated value, and empty parts are dropped.
        /// </summary>
        public static List<string> RecentFiles { get { return Get("Recent", "").Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries).ToList(); } }

        public static void AddRecent(string path)
        {
            var list = RecentFiles;
            // The path is removed case-insensitively and reinserted at the front, which moves it
            // to the top; Take(10) then keeps the ten newest.
            list.RemoveAll(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase));
            list.Insert(0, path);
            Set("Recent", string.Join("|", list.Take(10)));
            Save();
        }
    }

    /// <summary>
    /// 저장된 비밀번호(비밀번호 관리자). CurrentUser DPAPI 로 암호화해 저장한다.
    /// 이 PC + 이 사용자 계정에서만 풀리므로 다른 사람이 가져가도 못 연다.
    /// </summary>
    internal static class PasswordStore
    {
        /// <summary>
        /// The same entropy is passed to Protect and Unprotect; a different value would make the
        /// existing file fail to decrypt.
        /// </summary>
        private static readonly byte[] entropy = Encoding.UTF8.GetBytes("WelleZo-pw-v1");
        private static string FilePath { get { return Path.Combine(Util.DataDir, "passwords.dat"); } }

        public static List<string> Load()
        {
            try
            {
                if (!File.Exists(FilePath)) return new List<string>();
                // Any failure here, such as a corrupted file or another user's data, yields an
                // empty list.
                byte[] plain = ProtectedData.Unprotect(File.ReadAllBytes(FilePath), entropy, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(plain).Split('\n').Where(s => s.Length > 0).ToList();
            }
            catch { return new List<string>(); }
        }

        public static void SaveAll(List<string> list)
        {
            try
            {
                byte[] plain = Encoding.UTF8.GetBytes(string.Join("\n", list.Distinct()));
                File.WriteAllBytes(FilePath, ProtectedData.Protect(plain, entropy, DataProtectionScope.CurrentUser));
            }
            catch { }
        }

        public static void Remember(string pw)
        {
            if (string.IsNullOrEmpty(pw) || !Settings.UsePasswordManager) return;
            var list = Load();
            // Load returns an empty list both for a missing file and for a failed read; checking
            // whether the file exists tells the two apart.
            if (list.Count == 0 && File.Exists(FilePath)) return;      // 읽지 못한 저장소를 이 하나로 덮어쓰지 않는다
            // Removing then inserting moves a known password to the front; Take(200) drops the
            // oldest entries.
            list.Remove(pw);
            list.Insert(0, pw);
            SaveAll(list.Take(200).ToList());
        }
    }
}

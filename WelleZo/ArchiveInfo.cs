/*
 * Holds an archive listing read with `7z l -slt` and turns its flat entry list into a folder tree.
 * BuildTree walks Entries in order and hangs each entry under its parent folder. It creates
 * Implicit placeholder folders for parents the listing never names, and replaces a placeholder if
 * the real folder entry shows up later. The dirs map, keyed case-insensitively by '\'-separated
 * path, is shared by BuildTree, Dir and FindDir, so FindDir and DirCount reflect the tree only
 * after BuildTree has run. The totals are recomputed from Entries on each access.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace WelleZo
{
    /// <summary>풀 위치 정하는 방법. Smart(알아서 풀기)는 Auto 와 같은 규칙이다.</summary>
    public enum ExtractMode { Auto, Smart = Auto, Here, ToFolder, Custom }

    /// <summary>압축 파일 안의 항목 하나. Path 는 '\' 로 구분한다.</summary>
    public class ArchiveEntry
    {
        public string Path = "";
        public string Name = "";
        public bool IsDir, Encrypted;
        public bool Implicit;                       // 목록에는 없고 하위 경로에서 만든 폴더
        public long Size;
        public long Packed = -1;                    // 모르면 -1
        public DateTime Modified = DateTime.MinValue;
        public string Crc = "";
        public string Method = "";
        public List<ArchiveEntry> Children = new List<ArchiveEntry>();
    }

    /// <summary>7z l -slt 로 읽은 압축 파일 목록과 폴더 트리.</summary>
    public class ArchiveInfo
    {
        public string FilePath;
        public string Type = "", Method = "", Comment = "";
        public bool Solid;
        public long PhysicalSize;
        public List<ArchiveEntry> Entries = new List<ArchiveEntry>();
        public string Password;
        public bool HeadersEncrypted;
        public ArchiveEntry Root = new ArchiveEntry { IsDir = true };
        private Dictionary<string, ArchiveEntry> dirs = new Dictionary<string, ArchiveEntry>(StringComparer.OrdinalIgnoreCase);

        public void BuildTree()
        {
            Root = new ArchiveEntry { IsDir = true };
            // Both fields are rebuilt from scratch, so BuildTree can run again after Entries
            // change. "" maps to Root, so top-level entries, whose ParentOf is "", land under it.
            dirs = new Dictionary<string, ArchiveEntry>(StringComparer.OrdinalIgnoreCase) { { "", Root } };
            foreach (var e in Entries)
            {
                ArchiveEntry old;
                if (e.IsDir && dirs.TryGetValue(e.Path, out old))
                {
                    // A folder that already has a real entry keeps the first one; the later
                    // duplicate stays in Entries but never enters the tree.
                    if (!old.Implicit) continue;
                    // 하위 항목보다 늦게 나온 폴더 항목이 만들어 둔 폴더를 대신한다.
                    e.Children.AddRange(old.Children);
                    var siblings = Dir(ParentOf(e.Path)).Children;
                    // Swapping in place keeps the placeholder's position among its siblings, and
                    // its children were moved over on the line above.
                    siblings[siblings.IndexOf(old)] = e;
                    dirs[e.Path] = e;
                    continue;
                }
                // Files and first-seen folders go under their parent, which Dir creates on demand.
                Dir(ParentOf(e.Path)).Children.Add(e);
                if (e.IsDir) dirs[e.Path] = e;
            }
        }

        private static string ParentOf(string path)
        {
            // For example, "a\b\c.txt" gives "a\b" and "top" gives "", which is Root.
            int p = path.LastIndexOf('\\');
            return p < 0 ? "" : path.Substring(0, p);
        }

        private ArchiveEntry Dir(string path)
        {
            ArchiveEntry d;
            if (dirs.TryGetValue(path, out d)) return d;
            d = new ArchiveEntry { Path = path, Name = path.Substring(path.LastIndexOf('\\') + 1), IsDir = true, Implicit = true };
            // The recursion creates missing ancestors first. For example, Dir("a\b") with neither
            // folder known adds "a" under Root, then "a\b" under "a". It stops at "", which
            // BuildTree always puts in dirs.
            Dir(ParentOf(path)).Children.Add(d);
            dirs[path] = d;
            return d;
        }

        public ArchiveEntry FindDir(string path)
        {
            ArchiveEntry d;
            return dirs.TryGetValue(path, out d) ? d : null;
        }

        public List<string> TopLevelNames() { return Root.Children.Select(c => c.Name).ToList(); }

        public int FileCount { get { return Entries.Count(e => !e.IsDir); } }
        /// <summary>
        /// The minus one leaves out Root, which is stored under "".
        /// </summary>
        public int DirCount { get { return dirs.Count - 1; } }
        public long TotalSize { get { return Entries.Where(e => !e.IsDir).Sum(e => e.Size); } }
        /// <summary>
        /// Entries with Packed -1 (unknown) or 0 are left out of the sum.
        /// </summary>
        public long TotalPacked { get { return Entries.Where(e => e.Packed > 0).Sum(e => e.Packed); } }
        public bool AnyEncrypted { get { return Entries.Any(e => e.Encrypted); } }
    }
}

/*
 * Detects which code page a ZIP archive's file names use, and shows a window with CRC32, MD5,
 * SHA-1 and SHA-256 values for chosen files. Detection reads the end-of-central-directory record
 * and the central directory, then votes on each non-ASCII name. Results are cached per path and
 * reused while the file's last write time is unchanged. The hash window hashes files one by one on
 * a background thread and posts each row back to the UI thread. Each time a row is filled or the
 * compare box is edited, rows matching the typed hash are highlighted.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace WelleZo
{
    internal static class ZipNames
    {
        /// <summary>
        /// Returns 65001, 949 or 0. Any exception, such as a missing file or a short read, also
        /// yields 0. The lock is not held during the scan, so two threads may both scan the same
        /// path, and the last one to store wins.
        /// </summary>
        public static int Detect(string path)
        {
            try
            {
                var fi = new FileInfo(path);
                lock (cache)
                {
                    KeyValuePair<DateTime, int> e;
                    if (cache.TryGetValue(path, out e) && e.Key == fi.LastWriteTimeUtc) return e.Value;
                }
                int result = DetectCore(path);
                // Stores the timestamp read before the scan, so an archive rewritten during the
                // scan is detected again on the next call.
                lock (cache) cache[path] = new KeyValuePair<DateTime, int>(fi.LastWriteTimeUtc, result);
                return result;
            }
            catch { return 0; }
        }

        static int DetectCore(string path)
        {
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                // The end record is 22 bytes plus an archive comment of up to 65535 bytes, so only
                // that tail is read. A 1000-byte file is read whole.
                int tail = (int)Math.Min(fs.Length, 22 + 65535);
                byte[] t = new byte[tail];
                fs.Position = fs.Length - tail;
                ReadFull(fs, t, tail);
                int ecd = -1;
                // Scans backwards from the last offset where a whole 22-byte record fits, so the
                // signature nearest the end wins.
                for (int i = tail - 22; i >= 0; i--)
                    if (t[i]==0x50 && t[i+1]==0x4b && t[i+2]==0x05 && t[i+3]==0x06) { ecd = i; break; }
                if (ecd < 0) return 0;
                long cdSize = BitConverter.ToUInt32(t, ecd + 12);
                long cdOff = BitConverter.ToUInt32(t, ecd + 16);
                // 0xFFFFFFFF in either field marks a ZIP64 archive, which is not handled.
                // Directories over 64 MiB are also rejected.
                if (cdOff == 0xFFFFFFFF || cdSize == 0xFFFFFFFF || cdSize > 64*1024*1024) return 0;
                long eocdPos = fs.Length - tail + ecd;
                // Counts the bytes in front of the archive, such as a prepended stub. Example: end
                // record at 1100, directory size 100, offset 900 gives start 100, so the directory
                // is read at 1000.
                long start = eocdPos - cdSize - cdOff;
                if (start < 0) start = 0;
                byte[] cd = new byte[cdSize];
                fs.Position = cdOff + start;
                ReadFull(fs, cd, (int)cdSize);

                int nUtf8 = 0, nCp949 = 0, nOther = 0;
                int p = 0;
                // Each central header is 46 fixed bytes followed by the name, the extra field and
                // the comment. The loop stops at a bad signature or a truncated name.
                while (p + 46 <= cd.Length)
                {
                    if (BitConverter.ToUInt32(cd, p) != 0x02014b50) break;
                    int gp = BitConverter.ToUInt16(cd, p + 8);
                    int nl = BitConverter.ToUInt16(cd, p + 28);
                    int xl = BitConverter.ToUInt16(cd, p + 30);
                    int cl = BitConverter.ToUInt16(cd, p + 32);
                    if (p + 46 + nl > cd.Length) break;
                    // Flag bit 0x0800 declares UTF-8 names. Flagged entries and pure-ASCII names
                    // cast no vote.
                    if ((gp & 0x0800) == 0)
                    {
                        bool nonAscii = false;
                        for (int k = 0; k < nl; k++) if (cd[p + 46 + k] >= 0x80) { nonAscii = true; break; }
                        if (nonAscii)
                        {
                            // Strict UTF-8 is tried first, so a name that is valid in both
                            // encodings counts as UTF-8.
                            if (Valid(StrictUtf8, cd, p + 46, nl)) nUtf8++;
                            else if (Valid(StrictCp949, cd, p + 46, nl)) nCp949++;
                            else nOther++;
                        }
                    }
                    p += 46 + nl + xl + cl;
                }
                // Only a unanimous vote picks an encoding. For example, three UTF-8 names give
                // 65001, while two UTF-8 names and one CP949 name give 0, as does an archive with
                // only ASCII names.
                if (nUtf8 > 0 && nCp949 == 0 && nOther == 0) return 65001;
                if (nCp949 > 0 && nUtf8 == 0 && nOther == 0) return 949;
                return 0;
            }
        }

        /// <summary>
        /// Relies on the exception fallbacks below: an undecodable byte sequence throws instead of
        /// being replaced.
        /// </summary>
        static bool Valid(Encoding e, byte[] b, int off, int n)
        {
            try { e.GetString(b, off, n); return true; } catch { return false; }
        }

        /// <summary>
        /// A single Read may return fewer bytes than asked, so it loops. An early end throws, which
        /// Detect turns into 0.
        /// </summary>
        static void ReadFull(Stream s, byte[] b, int n)
        {
            int got = 0;
            while (got < n)
            {
                int r = s.Read(b, got, n - got);
                if (r <= 0) throw new EndOfStreamException();
                got += r;
            }
        }

        static readonly Encoding StrictUtf8 = new UTF8Encoding(false, true);
        static readonly Encoding StrictCp949 = Encoding.GetEncoding(949,
            EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback);
        /// <summary>
        /// Paths are compared without regard to case.
        /// </summary>
        static readonly Dictionary<string, KeyValuePair<DateTime,int>> cache =
            new Dictionary<string, KeyValuePair<DateTime,int>>(StringComparer.OrdinalIgnoreCase);

        // CP949 로 표현할 수 없는 이름이 하나라도 있으면 그것을 돌려준다.
        public static string FirstNotCp949(IEnumerable<string> names)
        {
            // Returns null when every name encodes, including when the sequence is empty.
            foreach (var n in names)
            {
                try { StrictCp949.GetBytes(n); }
                catch { return n; }
            }
            return null;
        }
    }

    /// <summary>
    /// Lists the files, fills their hashes as the worker finishes each one, and offers compare and
    /// copy actions.
    /// </summary>
    public class HashForm : Form
    {
        private readonly ListView list;
        private readonly TextBox txtCompare;
        private readonly Label lblStatus;
        private readonly List<string> files;
        /// <summary>
        /// Set by FormClosing on the UI thread and polled by the worker between files and between
        /// chunks.
        /// </summary>
        private volatile bool closing;

        public HashForm(IEnumerable<string> inputs)
        {
            files = new List<string>();
            // Paths that are neither an existing file nor a directory are dropped. Directories are
            // expanded recursively.
            foreach (var inp in inputs)
            {
                if (File.Exists(inp)) files.Add(inp);
                else if (Directory.Exists(inp))
                {
                    try { files.AddRange(FilesIn(inp)); }
                    catch { }
                }
            }

            Text = "해시 계산 - WelleZo";
            Icon = Util.AppIcon;
            AutoScaleDimensions = new SizeF(96, 96);
            AutoScaleMode = AutoScaleMode.Dpi;
            Font = Util.UiFont(9);
            ClientSize = new Size(980, 420);
            StartPosition = FormStartPosition.CenterScreen;
            MinimumSize = new Size(600, 300);

            list = new ListView
            {
                View = View.Details,
                FullRowSelect = true,
                GridLines = true,
                Dock = DockStyle.Fill,
                HideSelection = false,
                Font = new Font("Consolas", 9)
            };
            list.Columns.Add("파일", 220);
            list.Columns.Add("크기", 80, HorizontalAlignment.Right);
            list.Columns.Add("CRC32", 80);
            list.Columns.Add("MD5", 240);
            list.Columns.Add("SHA-1", 290);
            list.Columns.Add("SHA-256", 470);
            foreach (var f in files)
            {
                // Column order is name, size, CRC32, MD5, SHA-1, SHA-256. Work, Compare and
                // CopyRows address these by index.
                var item = new ListViewItem(new[] { Path.GetFileName(f), "", "계산 중...", "", "", "" });
                item.Tag = f;
                item.ToolTipText = f;
                list.Items.Add(item);
            }
            list.ShowItemToolTips = true;

            var pnl = new Panel
            {
                Dock = DockStyle.Bottom,
                Width = ClientSize.Width,
                Height = 46,
                Padding = new Padding(8)
            };
            var lbl = new Label { Text = "비교할 해시:", AutoSize = true, Location = new Point(10, 15) };
            txtCompare = new TextBox
            {
                Location = new Point(96, 11),
                Size = new Size(430, 24),
                Font = new Font("Consolas", 9)
            };
            txtCompare.TextChanged += delegate { Compare(); };
            lblStatus = new Label { Location = new Point(536, 15), Size = new Size(200, 20), AutoEllipsis = true };
            var btnCopy = new Button
            {
                Text = "선택 항목 복사",
                Location = new Point(740, 9),
                Size = new Size(112, 28),
                Anchor = AnchorStyles.Top | AnchorStyles.Right
            };
            btnCopy.Click += delegate { CopyRows(list.SelectedItems.Cast<ListViewItem>()); };
            var btnCopyAll = new Button
            {
                Text = "모두 복사",
                Location = new Point(858, 9),
                Size = new Size(110, 28),
                Anchor = AnchorStyles.Top | AnchorStyles.Right
            };
            btnCopyAll.Click += delegate { CopyRows(list.Items.Cast<ListViewItem>()); };
            pnl.Controls.AddRange(new Control[] { lbl, txtCompare, lblStatus, btnCopy, btnCopyAll });

            // The Fill list is added before the bottom-docked panel, so the panel takes the bottom
            // strip and the list fills the rest.
            Controls.Add(list);
            Controls.Add(pnl);
            FormClosing += delegate { closing = true; };
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // 클립보드에 해시 값이 있으면 자동으로 채운다
            if (Clipboard.ContainsText())
            {
                string s = Clipboard.GetText().Trim();
                // Accepts 8 to 128 hex digits, from a CRC32 (8) up to lengths such as SHA-256
                // (64).
                if (s.Length >= 8 && s.Length <= 128 && s.All(Uri.IsHexDigit))
                    txtCompare.Text = s;
            }
            // A background thread does not keep the process alive after the window closes.
            var th = new Thread(Work);
            th.IsBackground = true;
            th.Start();
        }

        private void Work()
        {
            for (int i = 0; i < files.Count && !closing; i++)
            {
                string[] r;
                try { r = Compute(files[i]); }
                catch (Exception ex) { r = new[] { "", "오류: " + ex.Message, "", "", "" }; }
                // The lambda runs later on the UI thread. Capturing the loop variable directly
                // would see it already advanced.
                int idx = i;
                try
                {
                    // BeginInvoke throws once the window's handle is gone, which ends the loop.
                    BeginInvoke((Action)(() =>
                    {
                        var it = list.Items[idx];
                        for (int j = 0; j < 5; j++) it.SubItems[j + 1].Text = r[j];
                        // Re-run so the newly filled row is included in the highlighting.
                        Compare();
                    }));
                }
                catch { break; }
            }
        }

        private string[] Compute(string path)
        {
            // FileShare.ReadWrite lets files that another process holds open for writing still be
            // read.
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1024 * 1024))
            using (var md5 = MD5.Create())
            using (var sha1 = SHA1.Create())
            using (var sha256 = SHA256.Create())
            {
                var crc = new Crc32();
                byte[] buf = new byte[1024 * 1024];
                int n;
                while ((n = fs.Read(buf, 0, buf.Length)) > 0)
                {
                    // Checked once per 1 MiB chunk, so closing interrupts a large file quickly.
                    // Work turns this exception into an error row.
                    if (closing) throw new OperationCanceledException();
                    crc.Update(buf, n);
                    md5.TransformBlock(buf, 0, n, null, 0);
                    sha1.TransformBlock(buf, 0, n, null, 0);
                    sha256.TransformBlock(buf, 0, n, null, 0);
                }
                // A zero-length final block completes each hash so that its Hash property can be
                // read.
                md5.TransformFinalBlock(buf, 0, 0);
                sha1.TransformFinalBlock(buf, 0, 0);
                sha256.TransformFinalBlock(buf, 0, 0);
                return new[]
                {
                    Util.FormatSize(fs.Length),
                    crc.Value.ToString("X8"),
                    Hex(md5.Hash), Hex(sha1.Hash), Hex(sha256.Hash)
                };
            }
        }

        private static string Hex(byte[] b)
        {
            var sb = new StringBuilder(b.Length * 2);
            foreach (var x in b) sb.Append(x.ToString("x2"));
            return sb.ToString();
        }

        // 폴더 안의 모든 파일. 읽을 수 없는 하위 폴더 하나 때문에 나머지를 잃지 않도록 폴더마다 따로 읽는다.
        private static IEnumerable<string> FilesIn(string dir)
        {
            string[] here, subs;
            try { here = Directory.GetFiles(dir); subs = Directory.GetDirectories(dir); }
            catch { return new string[0]; }
            // Subfolder reads are deferred until the caller enumerates the result, which the
            // constructor's AddRange does inside its try.
            return here.Concat(subs.SelectMany(FilesIn));
        }

        private void Compare()
        {
            string want = txtCompare.Text.Trim().ToLowerInvariant();
            int hits = 0;
            foreach (ListViewItem it in list.Items)
            {
                // Range(2, 4) covers columns 2 to 5, the four hashes, and skips the size column.
                // The match is exact but ignores case, so an upper-case MD5 pasted in still
                // matches.
                bool m = want.Length > 0 && Enumerable.Range(2, 4).Any(k =>
                    it.SubItems[k].Text.ToLowerInvariant() == want);
                it.BackColor = m ? Color.FromArgb(220, 252, 231) : Color.Empty;
                if (m) hits++;
            }
            lblStatus.ForeColor = hits > 0 ? Color.ForestGreen : Color.Firebrick;
            // An empty compare box clears the status text instead of reporting no match.
            lblStatus.Text = want.Length == 0 ? "" : (hits > 0 ? "✔ 일치하는 파일 " + hits + "개" : "✘ 일치하는 값이 없습니다");
        }

        private void CopyRows(IEnumerable<ListViewItem> rows)
        {
            var sb = new StringBuilder();
            foreach (var it in rows)
            {
                // The size column is left out. An empty selection leaves the clipboard untouched.
                sb.AppendLine(it.SubItems[0].Text);
                sb.AppendLine("  CRC32   : " + it.SubItems[2].Text);
                sb.AppendLine("  MD5     : " + it.SubItems[3].Text);
                sb.AppendLine("  SHA-1   : " + it.SubItems[4].Text);
                sb.AppendLine("  SHA-256 : " + it.SubItems[5].Text);
            }
            if (sb.Length > 0) Clipboard.SetText(sb.ToString());
        }
    }

    /// <summary>
    /// Standard reflected CRC-32 as used in ZIP: the register starts at all ones and is inverted on
    /// read. The ASCII input "123456789" gives CBF43926.
    /// </summary>
    public class Crc32
    {
        private static readonly uint[] table = MakeTable();
        uint crc = 0xFFFFFFFFu;

        static uint[] MakeTable()
        {
            var t = new uint[256];
            for (uint i = 0; i < 256; i++)
            {
                uint c = i;
                for (int k = 0; k < 8; k++)
                    c = (c & 1) != 0 ? (0xEDB88320u ^ (c >> 1)) : (c >> 1);
                t[i] = c;
            }
            return t;
        }

        public void Update(byte[] b, int n)
        {
            uint c = crc;
            // Processes one byte per step: the low byte selects a table entry, which is combined
            // with the register shifted right by 8.
            for (int i = 0; i < n; i++) c = table[(c ^ b[i]) & 0xFF] ^ (c >> 8);
            crc = c;
        }

        public uint Value { get { return crc ^ 0xFFFFFFFFu; } }
    }

    /// <summary>
    /// Carries only a fixed user-facing message asking for the password via the -p option. It has
    /// no other state.
    /// </summary>
    internal class PasswordNeeded : Exception
    {
        public PasswordNeeded() : base("비밀번호가 맞지 않거나 필요합니다. -p 옵션으로 지정하세요.") { }
    }
}

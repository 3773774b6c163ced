/*
 * Builds the two modal option dialogs, one for compressing and one for extracting, on a shared
 * Form base that sets DPI scaling, fonts and a fixed border, and offers helpers that create
 * controls at absolute pixel positions and add them to the form. Each constructor lays controls
 * out top to bottom by advancing a running y offset. On the primary button, Accept validates the
 * input, fills the public Options object and writes the chosen defaults back to Settings. Options
 * is assigned only in Accept, on the path that ends by setting DialogResult to OK, so callers
 * should read it only after an OK result.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace WelleZo
{
    // 대화상자 공통 바닥 ─────────────────────────────────────────────
    public class DialogBase : Form
    {
        /// <summary>
        /// Shared highlight colour for section headers and the primary button in every derived
        /// dialog.
        /// </summary>
        protected static readonly Color Accent = Color.FromArgb(79, 70, 229);

        /// <summary>
        /// Layout numbers passed in and used by the helpers are in 96-DPI pixels. With Dpi scale
        /// mode, WinForms multiplies them on higher-DPI screens, so w and h are the client size at
        /// 100% scaling.
        /// </summary>
        public DialogBase(string title, int w, int h)
        {
            AutoScaleDimensions = new SizeF(96, 96);
            AutoScaleMode = AutoScaleMode.Dpi;
            Text = title;
            Icon = Util.AppIcon;
            Font = Util.UiFont(9f);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(w, h);
            BackColor = Color.White;
        }

        /// <summary>
        /// The label is shifted down 4 pixels so its text lines up with a 24-pixel-high TextBox or
        /// ComboBox placed at the same y.
        /// </summary>
        protected Label AddLabel(string text, int x, int y, int w)
        {
            Label l = new Label();
            l.Text = text; l.Location = new Point(x, y + 4); l.Size = new Size(w, 20);
            Controls.Add(l); return l;
        }

        protected Label AddHeader(string text, int x, int y)
        {
            Label l = new Label();
            l.Text = text; l.Location = new Point(x, y); l.AutoSize = true;
            l.Font = Util.UiFontBold(9.5f); l.ForeColor = Accent;
            Controls.Add(l); return l;
        }

        protected CheckBox AddCheck(string text, int x, int y, bool value)
        {
            CheckBox c = new CheckBox();
            c.Text = text; c.Location = new Point(x, y); c.AutoSize = true; c.Checked = value;
            Controls.Add(c); return c;
        }

        /// <summary>
        /// editable chooses DropDown, which accepts typed text such as a custom split size or a
        /// folder path. Otherwise DropDownList limits input to the given items, so SelectedIndex
        /// can index the parallel key arrays.
        /// </summary>
        protected ComboBox AddCombo(int x, int y, int w, string[] items, bool editable)
        {
            ComboBox c = new ComboBox();
            c.Location = new Point(x, y); c.Size = new Size(w, 24);
            c.DropDownStyle = editable ? ComboBoxStyle.DropDown : ComboBoxStyle.DropDownList;
            c.Items.AddRange(items);
            Controls.Add(c); return c;
        }

        /// <summary>
        /// A non-None DialogResult makes a click close the form with that result without any
        /// handler. Cancel buttons rely on this.
        /// </summary>
        protected Button AddButton(string text, int x, int y, int w, DialogResult dr)
        {
            Button b = new Button();
            b.Text = text; b.Location = new Point(x, y); b.Size = new Size(w, 32);
            b.DialogResult = dr;
            Controls.Add(b); return b;
        }

        /// <summary>
        /// Uses DialogResult.None so a click does not close the dialog. The Click handler (Accept)
        /// closes it only after validation passes, by setting the form's DialogResult.
        /// </summary>
        protected Button AddPrimary(string text, int x, int y, int w)
        {
            Button b = AddButton(text, x, y, w, DialogResult.None);
            b.FlatStyle = FlatStyle.Flat; b.BackColor = Accent; b.ForeColor = Color.White;
            b.FlatAppearance.BorderSize = 0; b.Font = Util.UiFontBold(9f);
            return b;
        }
    }

    // ── 압축하기 ────────────────────────────────────────────────────
    public class CompressForm : DialogBase
    {
        /// <summary>
        /// Null until Accept succeeds. It holds everything the caller needs to run the compression.
        /// </summary>
        public CompressOptions Options;

        /// <summary>
        /// FormatKeys and FormatNames are parallel arrays. cboFormat's SelectedIndex picks the
        /// display name and the key at the same position, so both must keep the same order and
        /// length.
        /// </summary>
        static readonly string[] FormatKeys = { "zip", "7z", "exe", "tar", "tgz", "txz", "tbz2", "gz", "xz", "bz2", "wim" };
        static readonly string[] FormatNames =
        {
            "ZIP  (어디서나 열림)", "7Z  (최고 압축률)", "EXE  (자동 풀림 실행 파일)",
            "TAR", "TAR.GZ", "TAR.XZ", "TAR.BZ2", "GZ  (파일 1개)", "XZ  (파일 1개)", "BZ2  (파일 1개)", "WIM"
        };
        /// <summary>
        /// Parallel to LevelNames, so the combo index maps directly to a numeric level, e.g. index
        /// 3 gives level 5.
        /// </summary>
        static readonly int[] Levels = { 0, 1, 3, 5, 7, 9 };
        static readonly string[] LevelNames = { "저장 (압축 안 함)", "가장 빠르게", "빠르게", "보통", "높게", "최고 압축" };
        static readonly string[] Volumes = { "분할 안 함", "10 MB", "100 MB", "700 MB (CD)", "1 GB", "2 GB", "4092 MB (FAT32)", "4480 MB (DVD)" };
        /// <summary>
        /// Parallel to the three cboNames items, so index 1 yields "utf8".
        /// </summary>
        static readonly string[] NameKeys = { "auto", "utf8", "cp949" };

        readonly TextBox txtOut, txtPw, txtPw2;
        readonly ComboBox cboFormat, cboLevel, cboVolume, cboNames, cboThreads;
        readonly CheckBox chkPw, chkShow, chkEncNames, chkZipCrypto, chkSeparate, chkDelete, chkSolid, chkOpen;
        readonly List<string> inputs;

        /// <summary>
        /// format may be null, in which case the saved default format is preselected.
        /// </summary>
        public CompressForm(List<string> inputs, string format) : base("압축하기 - WelleZo", 560, 512)
        {
            this.inputs = inputs;
            int y = 18;
            Label what = new Label();
            // TrimEnd removes a trailing backslash so a folder path such as C:\data\ shows "data"
            // rather than an empty name.
            what.Text = inputs.Count == 1 ? Path.GetFileName(inputs[0].TrimEnd('\\')) : inputs.Count + "개 항목";
            what.Font = Util.UiFontBold(12f); what.Location = new Point(20, y); what.Size = new Size(380, 28);
            what.AutoEllipsis = true; Controls.Add(what);
            Label sizeLbl = new Label();
            sizeLbl.Text = "크기 계산 중..."; sizeLbl.ForeColor = Color.DimGray;
            sizeLbl.TextAlign = ContentAlignment.MiddleRight; sizeLbl.Location = new Point(400, y + 4);
            sizeLbl.Size = new Size(140, 22); Controls.Add(sizeLbl);
            // Sizing folders can be slow, so the sum runs off the UI thread and the result is
            // posted back with BeginInvoke. The empty catch drops the update if the form is
            // already closed or disposed when the sum finishes.
            Thread t = new Thread(() =>
            {
                long sum = inputs.Sum(p => Util.PathSize(p));
                try { BeginInvoke(new Action(() => { sizeLbl.Text = Util.FormatSize(sum); })); } catch { }
            });
            t.IsBackground = true;
            // The thread starts only once the window handle exists, because BeginInvoke needs a
            // handle to post to.
            HandleCreated += delegate { t.Start(); };
            y += 44;

            AddLabel("압축 파일", 20, y, 90);
            txtOut = new TextBox(); txtOut.Location = new Point(110, y); txtOut.Size = new Size(340, 24); Controls.Add(txtOut);
            Button browse = new Button(); browse.Text = "찾아보기...";
            browse.Location = new Point(456, y - 1); browse.Size = new Size(84, 27);
            browse.Click += delegate { Browse(); }; Controls.Add(browse);
            y += 38;

            AddLabel("압축 형식", 20, y, 90);
            cboFormat = AddCombo(110, y, 210, FormatNames, false);
            AddLabel("압축 수준", 334, y, 70);
            cboLevel = AddCombo(404, y, 136, LevelNames, false);
            y += 36;

            AddLabel("분할 압축", 20, y, 90);
            cboVolume = AddCombo(110, y, 210, Volumes, true); cboVolume.SelectedIndex = 0;
            Label vhint = new Label();
            vhint.Text = "직접 입력 가능 (예: 250 MB)"; vhint.ForeColor = Color.Gray;
            vhint.Location = new Point(334, y + 4); vhint.AutoSize = true; Controls.Add(vhint);
            y += 36;

            AddLabel("ZIP 이름", 20, y, 90);
            cboNames = AddCombo(110, y, 210, new[] { "자동 (Windows 기본)", "UTF-8 (macOS·리눅스 호환)", "CP949 (구형 프로그램 호환)" }, false);
            cboNames.SelectedIndex = Settings.ZipUtf8 ? 1 : 0;
            AddLabel("CPU 스레드", 334, y, 70);
            List<string> thr = new List<string> { "자동" };
            // Offers powers of two up to the processor count. For example, with 6 processors this
            // adds 1, 2 and 4, and the next line appends 6. With 8, the loop already reaches 8, so
            // nothing is added.
            for (int n = 1; n <= Environment.ProcessorCount; n *= 2) thr.Add(n + "개");
            if (!thr.Contains(Environment.ProcessorCount + "개")) thr.Add(Environment.ProcessorCount + "개");
            cboThreads = AddCombo(404, y, 136, thr.ToArray(), false); cboThreads.SelectedIndex = 0;
            y += 46;

            AddHeader("암호", 20, y); y += 26;
            chkPw = AddCheck("암호 설정", 24, y, false); chkShow = AddCheck("암호 표시", 140, y, false); y += 28;
            AddLabel("암호", 40, y, 70);
            txtPw = new TextBox(); txtPw.Location = new Point(110, y); txtPw.Size = new Size(200, 24);
            txtPw.UseSystemPasswordChar = true; txtPw.Enabled = false; Controls.Add(txtPw);
            AddLabel("암호 확인", 320, y, 70);
            txtPw2 = new TextBox(); txtPw2.Location = new Point(390, y); txtPw2.Size = new Size(150, 24);
            txtPw2.UseSystemPasswordChar = true; txtPw2.Enabled = false; Controls.Add(txtPw2);
            y += 32;
            chkEncNames = AddCheck("파일 이름도 암호화 (7Z)", 40, y, true);
            chkZipCrypto = AddCheck("ZipCrypto 사용 (옛 프로그램 호환, 보안 약함)", 236, y, false);
            chkPw.CheckedChanged += delegate { UpdateState(); };
            chkShow.CheckedChanged += delegate
            {
                txtPw.UseSystemPasswordChar = txtPw2.UseSystemPasswordChar = !chkShow.Checked;
                txtPw2.Enabled = chkPw.Checked && !chkShow.Checked;
            };
            y += 42;

            AddHeader("옵션", 20, y); y += 26;
            chkSeparate = AddCheck("항목마다 따로 압축", 24, y, false); chkSeparate.Enabled = inputs.Count > 1;
            chkSolid = AddCheck("솔리드 압축 (7Z, 압축률↑)", 280, y, true); y += 28;
            chkDelete = AddCheck("압축 후 원본을 휴지통으로", 24, y, false);
            chkOpen = AddCheck("완료 후 폴더 열기", 280, y, Settings.OpenFolderAfterCompress);

            Button ok = AddPrimary("압축 시작", 340, ClientSize.Height - 52, 104);
            Button cancel = AddButton("취소", 452, ClientSize.Height - 52, 88, DialogResult.Cancel);
            CancelButton = cancel; AcceptButton = ok;
            ok.Click += delegate { Accept(); };

            // An unknown or missing key gives -1, which falls back to index 0 (zip). An unknown
            // saved level falls back to index 3, which is level 5.
            int fi = Array.IndexOf(FormatKeys, format ?? Settings.DefaultFormat);
            cboFormat.SelectedIndex = fi < 0 ? 0 : fi;
            int li = Array.IndexOf(Levels, Settings.DefaultLevel);
            cboLevel.SelectedIndex = li < 0 ? 3 : li;
            // The format index is set before the SelectedIndexChanged handler is attached, so this
            // initial selection does not run FixExtension over the default output path.
            txtOut.Text = Ops.DefaultOutputFor(inputs, FormatKeys[cboFormat.SelectedIndex]);
            cboFormat.SelectedIndexChanged += delegate { FixExtension(); UpdateState(); };
            UpdateState();
        }

        /// <summary>
        /// Valid only while cboFormat has a selection. The constructor always sets one, and
        /// DropDownList prevents clearing it.
        /// </summary>
        string Fmt { get { return FormatKeys[cboFormat.SelectedIndex]; } }

        /// <summary>
        /// Replaces the output name's archive extension with the one for the new format. The
        /// optional (\.tar)? group strips compound suffixes whole, so "backup.tar.gz" becomes
        /// "backup" before the new extension is appended. An empty box is left untouched.
        /// </summary>
        void FixExtension()
        {
            string t = txtOut.Text.Trim();
            if (t.Length == 0) return;
            string dir = Path.GetDirectoryName(t) ?? "";
            string name = Path.GetFileName(t);
            name = Regex.Replace(name, @"(\.tar)?\.(zip|7z|exe|tar|gz|xz|bz2|wim)$", "", RegexOptions.IgnoreCase);
            txtOut.Text = Path.Combine(dir, name + CompressOptions.ExtOf(Fmt));
        }

        /// <summary>
        /// Re-derives which controls apply to the current format and password state. It runs on
        /// every format change, on the password checkbox, and once at the end of construction.
        /// Choosing a format without password support also unchecks chkPw, so a stale password is
        /// never carried into Options.
        /// </summary>
        void UpdateState()
        {
            string f = Fmt;
            bool hasPw = f == "7z" || f == "exe" || f == "zip";
            chkPw.Enabled = hasPw; if (!hasPw) chkPw.Checked = false;
            txtPw.Enabled = chkPw.Checked;
            // The confirmation box is disabled while the password is shown. Accept likewise skips
            // the match check in that case.
            txtPw2.Enabled = chkPw.Checked && !chkShow.Checked;
            chkEncNames.Enabled = chkPw.Checked && (f == "7z" || f == "exe");
            chkZipCrypto.Enabled = chkPw.Checked && f == "zip";
            chkSolid.Enabled = f == "7z" || f == "exe";
            cboLevel.Enabled = f != "tar" && f != "wim";
            cboVolume.Enabled = f != "exe";
            cboNames.Enabled = f == "zip";
            cboThreads.Enabled = f == "7z" || f == "exe" || f == "zip" || f == "xz" || f == "bz2";
        }

        void Browse()
        {
            using (SaveFileDialog dlg = new SaveFileDialog())
            {
                dlg.FileName = Path.GetFileName(txtOut.Text);
                // Path.GetDirectoryName throws on malformed text; the dialog then simply opens
                // without an initial folder.
                try { dlg.InitialDirectory = Path.GetDirectoryName(txtOut.Text); } catch { }
                dlg.Filter = "압축 파일|*" + CompressOptions.ExtOf(Fmt) + "|모든 파일|*.*";
                dlg.OverwritePrompt = true;
                if (dlg.ShowDialog(this) == DialogResult.OK) txtOut.Text = dlg.FileName;
            }
        }

        /// <summary>
        /// Turns the split-size text into a number plus a unit letter, or null for no splitting.
        /// The first preset starts with the "no split" word and returns null. Commas are removed, a
        /// missing unit means megabytes, and gigabytes are converted to megabytes. Examples: "250
        /// MB" → "250m", "1,024 MB" → "1024m", "1.5 GB" → "1536m", "10 K" → "10k". Zero or text
        /// without a number gives null.
        /// </summary>
        static string ParseVolume(string s)
        {
            if (string.IsNullOrWhiteSpace(s) || s.StartsWith("분할")) return null;
            Match mm = Regex.Match(s.Replace(",", ""), @"(\d+(?:\.\d+)?)\s*([KMGkmg]?)");
            if (!mm.Success) return null;
            double v = double.Parse(mm.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
            string u = mm.Groups[2].Value.ToLowerInvariant();
            if (u == "") u = "m";
            if (u == "g") { v *= 1024; u = "m"; }
            if (v <= 0) return null;
            return ((long)Math.Round(v)) + u;
        }

        void Accept()
        {
            string t = txtOut.Text.Trim();
            if (t.Length == 0 || t.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
            { Util.Error(this, "압축 파일 경로를 확인하세요."); return; }
            // A bare file name is placed in the folder of the first input.
            if (!Path.IsPathRooted(t))
                t = Path.Combine(Path.GetDirectoryName(inputs[0].TrimEnd('\\')), t);
            if (chkPw.Checked)
            {
                if (txtPw.Text.Length == 0) { Util.Error(this, "암호를 입력하세요."); return; }
                if (!chkShow.Checked && txtPw.Text != txtPw2.Text) { Util.Error(this, "암호가 서로 다릅니다."); return; }
            }
            // The overwrite prompt is shown only when not compressing each item separately.
            // Answering anything but Yes leaves the dialog open.
            if (File.Exists(t) && !chkSeparate.Checked &&
                MessageBox.Show(this, "같은 이름의 파일이 있습니다. 덮어쓸까요?\n" + t,
                    "WelleZo", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;
            // Volume is null when cboVolume is disabled, which happens for exe. For Threads, index
            // 0 ("auto") maps to 0, and other items such as "4개" are parsed after trimming the
            // counter suffix.
            Options = new CompressOptions
            {
                Inputs = inputs,
                Output = t,
                Format = Fmt,
                Level = Levels[cboLevel.SelectedIndex],
                Password = chkPw.Checked ? txtPw.Text : null,
                EncryptNames = chkEncNames.Checked,
                ZipCrypto = chkZipCrypto.Checked,
                Volume = cboVolume.Enabled ? ParseVolume(cboVolume.Text) : null,
                Separate = chkSeparate.Checked,
                DeleteAfter = chkDelete.Checked,
                Solid = chkSolid.Checked,
                OpenFolder = chkOpen.Checked,
                ZipNames = NameKeys[cboNames.SelectedIndex],
                Threads = cboThreads.SelectedIndex == 0 ? 0 : int.Parse(cboThreads.Text.TrimEnd('개'))
            };
            // exe is never stored as the default format; choosing it keeps the previous default.
            Settings.DefaultFormat = Fmt == "exe" ? Settings.DefaultFormat : Fmt;
            Settings.DefaultLevel = Options.Level;
            Settings.OpenFolderAfterCompress = chkOpen.Checked;
            Settings.Save();
            DialogResult = DialogResult.OK;
        }
    }

    // ── 압축 풀기 ───────────────────────────────────────────────────
    public class ExtractForm : DialogBase
    {
        /// <summary>
        /// Null until Accept succeeds. It describes destination, folder mode, overwrite policy and
        /// password for the caller.
        /// </summary>
        public ExtractOptions Options;

        /// <summary>
        /// Parallel to the three cboOverwrite items, in the same order.
        /// </summary>
        static readonly string[] OwKeys = { "rename", "overwrite", "skip" };

        readonly ComboBox cboDest, cboOverwrite;
        readonly RadioButton rAuto, rAlways, rNever;
        readonly TextBox txtPw;
        readonly CheckBox chkOpen, chkDelete;

        /// <summary>
        /// In selectionOnly mode the folder-creation radio buttons are omitted, so the form is 120
        /// pixels shorter.
        /// </summary>
        public ExtractForm(IList<string> archives, bool selectionOnly)
            : base("압축 풀기 - WelleZo", 540, selectionOnly ? 300 : 420)
        {
            int y = 18;
            Label what = new Label();
            what.Text = archives.Count == 1 ? Path.GetFileName(archives[0]) : archives.Count + "개 압축 파일";
            what.Font = Util.UiFontBold(12f); what.Location = new Point(20, y); what.Size = new Size(500, 28);
            what.AutoEllipsis = true; Controls.Add(what);
            y += 44;

            AddLabel("풀 위치", 20, y, 80);
            cboDest = AddCombo(100, y, 330, new string[0], true);
            // The first archive's own folder is the default destination and the first list item.
            // Recent folders follow, excluding an exact match of that default, and the Desktop is
            // listed last.
            string def = Path.GetDirectoryName(archives[0]);
            cboDest.Items.Add(def);
            // RecentDest is a "|"-separated list written by Accept, most recent first.
            string recent = Settings.Get("RecentDest", "");
            foreach (string r in recent.Split('|').Where(s => s.Length > 0 && s != def)) cboDest.Items.Add(r);
            cboDest.Items.Add(Environment.GetFolderPath(Environment.SpecialFolder.Desktop));
            cboDest.Text = def;
            Button browse = new Button();
            browse.Text = "찾아보기...";
            browse.Location = new Point(436, y - 1); browse.Size = new Size(84, 27);
            browse.Click += delegate
            {
                using (FolderBrowserDialog fb = new FolderBrowserDialog())
                {
                    fb.SelectedPath = cboDest.Text; fb.Description = "압축을 풀 폴더를 선택하세요";
                    if (fb.ShowDialog(this) == DialogResult.OK) cboDest.Text = fb.SelectedPath;
                }
            }; Controls.Add(browse);
            y += 44;

            // The radio buttons exist only outside selectionOnly mode. Otherwise they stay null,
            // and Accept treats that as "never".
            if (!selectionOnly)
            {
                AddHeader("폴더 만들기", 20, y); y += 26;
                rAuto = new RadioButton(); rAuto.Text = "자동 (필요할 때만 압축 파일 이름으로 폴더 생성 · 추천)";
                rAuto.Location = new Point(24, y); rAuto.AutoSize = true; rAuto.Checked = true;
                rAlways = new RadioButton(); rAlways.Text = "항상 압축 파일 이름으로 폴더 생성";
                rAlways.Location = new Point(24, y + 26); rAlways.AutoSize = true;
                rNever = new RadioButton(); rNever.Text = "폴더를 만들지 않고 바로 풀기";
                rNever.Location = new Point(24, y + 52); rNever.AutoSize = true;
                Controls.AddRange(new Control[] { rAuto, rAlways, rNever });
                y += 80;
            }

            y += 16;
            AddLabel("같은 파일이 있으면", 20, y, 130);
            cboOverwrite = AddCombo(150, y, 200, new[] { "이름 바꿔서 풀기", "덮어쓰기", "건너뛰기" }, false);
            // An unknown saved policy gives -1, which Math.Max turns into index 0 (rename).
            cboOverwrite.SelectedIndex = Math.Max(0, Array.IndexOf(OwKeys, Settings.Overwrite));
            y += 36;
            AddLabel("비밀번호 (선택)", 20, y, 130);
            txtPw = new TextBox(); txtPw.Location = new Point(150, y); txtPw.Size = new Size(200, 24);
            txtPw.UseSystemPasswordChar = true; Controls.Add(txtPw);
            Label hint = new Label();
            hint.Text = "비우면 저장된 암호 자동 시도"; hint.ForeColor = Color.Gray;
            hint.Location = new Point(358, y + 4); hint.AutoSize = true; Controls.Add(hint);
            y += 40;
            chkOpen = AddCheck("완료 후 폴더 열기", 24, y, Settings.OpenFolderAfterExtract);
            chkDelete = AddCheck("완료 후 압축 파일을 휴지통으로", 220, y, Settings.DeleteArchiveAfterExtract);
            // In selectionOnly mode the checkbox is hidden, and Accept ignores its saved checked
            // state because it tests Visible as well.
            chkDelete.Visible = !selectionOnly;

            Button ok = AddPrimary("압축 풀기", 320, ClientSize.Height - 52, 104);
            Button cancel = AddButton("취소", 432, ClientSize.Height - 52, 88, DialogResult.Cancel);
            AcceptButton = ok; CancelButton = cancel;
            ok.Click += delegate { Accept(); };
        }

        /// <summary>
        /// Creating the destination here surfaces permission or path errors while the dialog is
        /// still open. An already existing folder is not an error.
        /// </summary>
        void Accept()
        {
            string dest = cboDest.Text.Trim();
            if (dest.Length == 0) { Util.Error(this, "풀 위치를 입력하세요."); return; }
            try { Directory.CreateDirectory(dest); }
            catch (Exception ex) { Util.Error(this, "폴더를 만들 수 없습니다.\n" + ex.Message); return; }
            Options = new ExtractOptions
            {
                Mode = ExtractMode.Custom,
                Dest = dest,
                CustomFolder = rAuto == null ? "never" : rAuto.Checked ? "auto" : rAlways.Checked ? "always" : "never",
                Overwrite = OwKeys[cboOverwrite.SelectedIndex],
                Password = txtPw.Text.Length > 0 ? txtPw.Text : null,
                OpenFolder = chkOpen.Checked,
                DeleteArchive = chkDelete.Visible && chkDelete.Checked
            };
            string recent = Settings.Get("RecentDest", "");
            // Keeps a most-recent-first list of at most eight folders. Any earlier copy of dest is
            // dropped case-insensitively, up to seven others are kept, and dest goes in front. For
            // example, "D:\a|C:\x" with dest "c:\X" becomes "c:\X|D:\a".
            var parts = recent.Split('|').Where(s => s.Length > 0 && !string.Equals(s, dest, StringComparison.OrdinalIgnoreCase)).Take(7).ToList();
            parts.Insert(0, dest);
            Settings.Set("RecentDest", string.Join("|", parts));
            Settings.Overwrite = Options.Overwrite;
            Settings.OpenFolderAfterExtract = chkOpen.Checked;
            Settings.Save();
            DialogResult = DialogResult.OK;
        }
    }
}

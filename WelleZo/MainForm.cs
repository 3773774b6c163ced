/*
 * Shows the contents of an archive as a browsable folder tree and runs extract, add, delete,
 * rename, test, convert, hash, repair, merge and benchmark jobs on it through the SevenZip and Ops
 * helpers. LoadArchive parses the archive inside a progress job and hands the result to
 * SetArchive, which resets the shared state (archivePath, workPath, info, curDir) and switches
 * between the empty start panel and the list. ShowDir rebuilds the list from info for curDir. Jobs
 * that modify the archive finish by calling Reload, which re-reads workPath. The preview pane and
 * thumbnails are filled by background threads; previewSeq and thumbSeq are bumped so that results
 * from superseded requests are dropped. EditWatch instances watch files opened from the archive
 * and write saved edits back through ApplyEdit.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace WelleZo
{
    // WelleZo 주 창. 7-Zip 으로 압축 파일을 열어 트리 구조로 보여 주고,
    // 풀기·추가·삭제·테스트·새로 압축을 처리한다.
    public class MainForm : Form
    {
        /// <summary>
        /// Accent fills the primary start-page button and draws the secondary button's text and
        /// border and the recent-file links.
        /// </summary>
        private static readonly Color Accent = Color.FromArgb(79, 70, 229);
        private static readonly Color IconColor = Color.FromArgb(55, 65, 81);
        private readonly ToolStrip tools;
        private readonly ToolStripButton btnAdd, btnDelete, btnTest, btnInfo, btnConvert;
        private readonly ToolStripSplitButton btnExtract;
        private readonly TextBox txtPath;
        private readonly Button btnUp;
        private readonly ListView list;
        private readonly ImageList icons;
        /// <summary>
        /// Maps a lowercase extension, or "&lt;dir&gt;" for folders, to its index in icons, so each
        /// shell icon lookup happens once per extension. OnArchiveChanged clears it together with
        /// both image lists.
        /// </summary>
        private readonly Dictionary<string, int> iconIndex = new Dictionary<string, int>();
        private readonly StatusStrip status;
        private readonly ToolStripStatusLabel stLeft, stRight;
        private readonly Panel emptyPanel, pathBar;
        private readonly FlowLayoutPanel recentPanel;
        private readonly ContextMenuStrip itemMenu;
        /// <summary>
        /// workPath equals archivePath for ordinary archives; after a compressed tar is unwrapped
        /// it points at the temporary tar instead, which makes Updatable false.
        /// </summary>
        private string archivePath, workPath;   // workPath: 실제로 7-Zip 에 넘기는 작업 경로
        // 풀어 둔 임시 tar(workPath != archivePath)는 고쳐도 원본에 남지 않으므로 고칠 수 없다.
        private bool Updatable { get { return workPath != null && workPath == archivePath && Util.IsUpdatable(workPath); } }
        /// <summary>
        /// Parsed listing of the open archive. Null means nothing is loaded, and most handlers
        /// return early on that.
        /// </summary>
        private ArchiveInfo info;
        /// <summary>
        /// Folder inside the archive that the list shows, as a backslash-separated path such as
        /// "docs\img"; "" is the root.
        /// </summary>
        private string curDir = "";
        /// <summary>
        /// Index of the list column used for sorting; ShowDir maps 1–5 to size, packed size, type,
        /// date and CRC, and any other value to the name.
        /// </summary>
        private int sortCol;
        private bool sortDesc;
        // 미리보기·썸네일
        private SplitContainer split;
        private PictureBox pvImage;
        private TextBox pvText;
        private Label pvTitle, pvNote;
        /// <summary>
        /// previewOn mirrors the collapsed state of the preview panel; thumbMode mirrors the list's
        /// LargeIcon view.
        /// </summary>
        private bool previewOn;
        private bool thumbMode;
        private ToolStripButton btnPreview, btnThumbs;
        /// <summary>
        /// 32 × 1024 × 1024 = 33,554,432 bytes; larger entries get neither a preview nor a
        /// thumbnail.
        /// </summary>
        private const long PreviewLimit = 32L * 1024 * 1024;
        /// <summary>
        /// Compared against lowercase extensions, so "PHOTO.JPG" matches through ".jpg".
        /// </summary>
        private static readonly string[] ImageExts =
            { ".png", ".jpg", ".jpeg", ".gif", ".bmp", ".ico", ".tif", ".tiff" };
        /// <summary>
        /// One-shot debounce timer: SchedulePreview restarts it, and its Tick handler stops it
        /// before calling DoPreview.
        /// </summary>
        private System.Windows.Forms.Timer previewTimer;
        /// <summary>
        /// Generation counters. A background thread keeps the value it started with, and its result
        /// is used only while the field still holds that value.
        /// </summary>
        private int previewSeq, thumbSeq;
        /// <summary>
        /// Temporary folders created on first use and reused as caches of extracted entries. They
        /// are set to null after the archive changes so that stale copies are not picked up.
        /// </summary>
        private string previewDir, thumbDir;
        /// <summary>
        /// LargeImageList for the icon view. IconFor and LoadThumbnails add to it in step with
        /// icons, so a single ImageIndex points at matching images in both views.
        /// </summary>
        private ImageList thumbs;
        /// <summary>
        /// File watchers for entries opened from the archive. OnArchiveChanged disposes them when
        /// another archive is loaded.
        /// </summary>
        private readonly List<EditWatch> watches = new List<EditWatch>();

        /// <summary>
        /// Builds every control and then calls SetArchive(null…) to show the empty start panel.
        /// BuildSplit must run before SetArchive, because SetArchive touches split and the preview
        /// controls.
        /// </summary>
        public MainForm(string open)
        {
            // DPI auto-scaling from a 96-DPI design base, so the fixed pixel sizes below grow on
            // high-DPI screens.
            AutoScaleDimensions = new SizeF(96, 96);
            AutoScaleMode = AutoScaleMode.Dpi;
            Text = "WelleZo";
            Icon = Util.AppIcon;
            Font = Util.UiFont(9f);
            ClientSize = new Size(1000, 640);
            MinimumSize = new Size(640, 420);
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.White;
            // AllowDrop accepts files dropped on the form. KeyPreview routes keys to OnKey before
            // the focused control sees them, which is how the Ctrl shortcuts work from anywhere.
            AllowDrop = true;
            KeyPreview = true;

            tools = new ToolStrip
            {
                GripStyle = ToolStripGripStyle.Hidden, ImageScalingSize = new Size(30, 30),
                Padding = new Padding(8, 6, 8, 6), BackColor = Color.FromArgb(248, 249, 252),
                RenderMode = ToolStripRenderMode.System, Font = Util.UiFont(9f)
            };
            // The New Archive item is a drop-down with no arrow. Clicking it opens the two
            // choices: compress picked files or compress a folder.
            var mkNew = new ToolStripDropDownButton("새로 압축", Glyph('\uE8F4'))
            { TextImageRelation = TextImageRelation.ImageAboveText, ShowDropDownArrow = false };
            mkNew.DropDownItems.Add("파일 선택해서 압축...", null, (s, e) => NewFromFiles());
            mkNew.DropDownItems.Add("폴더 선택해서 압축...", null, (s, e) => NewFromFolder());
            var btnOpen = Big("열기", '\uE8E5', (s, e) => OpenDialog());
            // Clicking the button part opens the full extract dialog; the drop-down offers
            // one-click modes through QuickExtract.
            btnExtract = new ToolStripSplitButton("풀기", Glyph('\uE896')) { TextImageRelation = TextImageRelation.ImageAboveText };
            btnExtract.ButtonClick += (s, e) => ExtractDialog();
            btnExtract.DropDownItems.Add("풀기...", null, (s, e) => ExtractDialog());
            btnExtract.DropDownItems.Add("알아서 풀기", null, (s, e) => QuickExtract(ExtractMode.Smart, null));
            btnExtract.DropDownItems.Add("압축 파일이 있는 폴더에 풀기", null, (s, e) => QuickExtract(ExtractMode.Here, null));
            // Desktop extraction uses ExtractMode.Custom with the desktop path as the destination.
            btnExtract.DropDownItems.Add("바탕 화면에 풀기", null, (s, e) => QuickExtract(ExtractMode.Custom, Environment.GetFolderPath(Environment.SpecialFolder.Desktop)));
            btnAdd = Big("추가", '\uE948', (s, e) => AddDialog());
            btnDelete = Big("삭제", '\uE74D', (s, e) => DeleteSelected());
            // Test runs on the archive file on disk (archivePath), not on the unwrapped work file.
            btnTest = Big("테스트", '\uE9D5', (s, e) => { if (archivePath != null) Ops.Test(this, new List<string> { archivePath }); });
            btnInfo = Big("정보", '\uE946', (s, e) => ShowInfo());
            btnConvert = Big("형식 변환", '\uE8AB', (s, e) => ConvertArchive());
            // The settings form is created per click and disposed when its modal dialog closes.
            var btnSettings = Big("설정", '\uE713', (s, e) => { using (var f = new SettingsForm()) f.ShowDialog(this); });
            btnSettings.Alignment = ToolStripItemAlignment.Right;
            // Separators group the items. The settings button is right-aligned, so it sits at the
            // far end of the toolbar whatever its position in this array.
            tools.Items.AddRange(new ToolStripItem[] {
                mkNew, btnOpen, new ToolStripSeparator(),
                btnExtract, btnAdd, btnDelete, new ToolStripSeparator(),
                btnTest, btnInfo, btnConvert, BuildToolsMenu(), new ToolStripSeparator(), BuildPreviewButton(), BuildViewButton(),
                btnSettings
            });

            // 경로 표시줄
            pathBar = new Panel { Dock = DockStyle.Top, Height = 38, Padding = new Padding(8, 6, 8, 6), BackColor = Color.White };
            // Up button for leaving a folder; ShowDir disables it at the archive root.
            btnUp = new Button
            {
                Dock = DockStyle.Left, Width = 34, Image = Util.Glyph('\uE74A', 18, IconColor),
                FlatStyle = FlatStyle.Flat
            };
            btnUp.FlatAppearance.BorderSize = 0;
            btnUp.Click += (s, e) => GoUp();
            txtPath = new TextBox
            {
                Dock = DockStyle.Fill, ReadOnly = true, BackColor = Color.FromArgb(243, 244, 246),
                BorderStyle = BorderStyle.FixedSingle, Font = Util.UiFont(10f)
            };
            // Within pathBar, docking is laid out in reverse order of adding. btnUp, added last,
            // takes the left edge, the 6-pixel spacer comes next, and txtPath fills what remains.
            pathBar.Controls.Add(txtPath);
            pathBar.Controls.Add(new Panel { Dock = DockStyle.Left, Width = 6 });
            pathBar.Controls.Add(btnUp);

            // 파일 목록
            icons = new ImageList { ColorDepth = ColorDepth.Depth32Bit, ImageSize = new Size(16, 16) };
            list = new ListView
            {
                Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, HideSelection = false,
                SmallImageList = icons, BorderStyle = BorderStyle.None, AllowDrop = true, Font = Util.UiFont(9.5f)
            };
            // Column order 0–6 matches the sortCol cases in ShowDir. Name (0) and the lock column
            // (6) both fall to the name sort.
            list.Columns.Add("이름", 360);
            list.Columns.Add("크기", 100, HorizontalAlignment.Right);
            list.Columns.Add("압축 크기", 100, HorizontalAlignment.Right);
            list.Columns.Add("종류", 130);
            list.Columns.Add("수정한 날짜", 140);
            list.Columns.Add("CRC", 80);
            list.Columns.Add("암호", 44, HorizontalAlignment.Center);
            // ItemActivate fires for Enter or double-click and opens the folder, the file or the
            // ".." row.
            list.ItemActivate += (s, e) => ActivateSelected();
            // Clicking the current sort column flips the direction; clicking another column sorts
            // it ascending. ShowDir rebuilds the list either way.
            list.ColumnClick += (s, e) => { if (sortCol == e.Column) sortDesc = !sortDesc; else { sortCol = e.Column; sortDesc = false; } ShowDir(); };
            // ItemDrag starts DragOut, which extracts the selected entries before the drag begins.
            list.ItemDrag += (s, e) => DragOut();
            // Selection changes refresh the selected-count in the status bar and restart the
            // preview debounce.
            list.SelectedIndexChanged += (s, e) => { UpdateStatus(); SchedulePreview(); };

            // Item indexes matter: 0 open, 1 extract, 2 desktop, 3 separator, 4 rename, 5 delete.
            // The Opening handler enables 4 and 5 by those numbers.
            itemMenu = new ContextMenuStrip();
            itemMenu.Items.Add("열기", null, (s, e) => ActivateSelected());
            itemMenu.Items.Add("선택 항목 풀기...", null, (s, e) => ExtractDialog());
            itemMenu.Items.Add("바탕 화면에 풀기", null, (s, e) => ExtractSelectedTo(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), true));
            itemMenu.Items.Add(new ToolStripSeparator());
            itemMenu.Items.Add("이름 바꾸기\tF2", null, (s, e) => RenameSelected());
            itemMenu.Items.Add("삭제\tDel", null, (s, e) => DeleteSelected());
            itemMenu.Items.Add(new ToolStripSeparator());
            itemMenu.Items.Add("해시 계산", null, (s, e) => HashSelected());
            // Re-evaluated each time the menu opens, so it reflects the archive currently loaded.
            itemMenu.Opening += (s, e) =>
            {
                var upd = Updatable;
                // Rename needs exactly one selected row and an updatable archive; delete needs
                // only an updatable archive.
                itemMenu.Items[4].Enabled = upd && list.SelectedItems.Count == 1;
                itemMenu.Items[5].Enabled = upd;
                // A selected ".." row still counts here, so the menu opens for it, while
                // Selected() returns no entries for it.
                if (list.SelectedItems.Count == 0) e.Cancel = true;
            };
            list.ContextMenuStrip = itemMenu;

            // 비어 있을 때
            emptyPanel = new Panel { Dock = DockStyle.Fill, BackColor = Color.White, AllowDrop = true };
            // recentPanel is readonly, so it is assigned through an out parameter from this
            // helper, which is called from the constructor.
            BuildEmptyPanel(out recentPanel);

            // stLeft springs to fill the width and shows counts and sizes; stRight shows format,
            // method and flags.
            status = new StatusStrip { BackColor = Color.FromArgb(248, 249, 252), SizingGrip = true };
            stLeft = new ToolStripStatusLabel { Spring = true, TextAlign = ContentAlignment.MiddleLeft };
            stRight = new ToolStripStatusLabel();
            status.Items.AddRange(new ToolStripItem[] { stLeft, stRight });

            // Fill controls are added first and edge controls last. Docking runs in reverse order
            // of adding, so status takes the bottom, tools the top, pathBar the strip below tools,
            // and split or emptyPanel the rest.
            Controls.Add(BuildSplit());
            Controls.Add(emptyPanel);
            Controls.Add(pathBar);
            Controls.Add(tools);
            Controls.Add(status);

            // Form, list and empty panel share the same drag handlers, so a drop works whichever
            // of them is under the cursor.
            foreach (Control c in new Control[] { this, list, emptyPanel }) { c.DragEnter += OnDragEnter; c.DragDrop += OnDragDrop; }
            KeyDown += OnKey;

            // Starts in the empty state: clears the archive fields, hides the list and path bar,
            // disables the archive buttons and fills the recent-files list.
            SetArchive(null, null, null);
            // A path given at start-up is loaded once the window is visible, so its progress
            // window has a shown owner.
            if (open != null) Shown += (s, e) => LoadArchive(open);
        }

        /// <summary>
        /// 30-pixel toolbar glyph in the shared icon colour.
        /// </summary>
        private static Bitmap Glyph(char c) { return Util.Glyph(c, 30, IconColor); }
        /// <summary>
        /// Toolbar button with its icon above the caption and the click handler attached.
        /// </summary>
        private ToolStripButton Big(string text, char glyph, EventHandler click)
        {
            return new ToolStripButton(text, Glyph(glyph), click)
            { TextImageRelation = TextImageRelation.ImageAboveText, AutoSize = true, Padding = new Padding(4, 0, 4, 0) };
        }

        /// <summary>
        /// The logo, title, hint, buttons and recent list are stacked in a one-column table that is
        /// kept centred. With a 1000×560 panel and a 400×300 table it sits at ((1000−400)/2,
        /// (560−300)/2−20) = (300, 110), and Math.Max keeps it on screen when the panel is smaller.
        /// </summary>
        private void BuildEmptyPanel(out FlowLayoutPanel recent)
        {
            var center = new TableLayoutPanel { ColumnCount = 1, AutoSize = true, BackColor = Color.White };
            var logo = new PictureBox
            {
                Image = LoadLogo(), SizeMode = PictureBoxSizeMode.Zoom,
                Size = new Size(96, 96), Anchor = AnchorStyles.None, Margin = new Padding(0, 0, 0, 12)
            };
            var title = new Label
            {
                Text = "WelleZo", Font = Util.UiFontBold(22f), AutoSize = true,
                Anchor = AnchorStyles.None, ForeColor = Color.FromArgb(31, 41, 55)
            };
            var sub = new Label
            {
                Text = "압축 파일이나 압축할 파일을 이 창으로 끌어다 놓으세요",
                Font = Util.UiFont(11f), ForeColor = Color.Gray, AutoSize = true,
                Anchor = AnchorStyles.None, Margin = new Padding(0, 6, 0, 18)
            };
            var buttons = new FlowLayoutPanel { AutoSize = true, Anchor = AnchorStyles.None, WrapContents = false };
            var bOpen = BigButton("압축 파일 열기", true); bOpen.Click += (s, e) => OpenDialog();
            var bNew = BigButton("새로 압축하기", false); bNew.Click += (s, e) => NewFromFiles();
            buttons.Controls.Add(bOpen); buttons.Controls.Add(bNew);
            var rt = new Label
            {
                Text = "최근 연 파일", Font = Util.UiFontBold(9.5f), ForeColor = Color.DimGray,
                AutoSize = true, Anchor = AnchorStyles.None, Margin = new Padding(0, 28, 0, 4)
            };
            recent = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.TopDown, AutoSize = true, Anchor = AnchorStyles.None, WrapContents = false
            };
            center.Controls.Add(logo); center.Controls.Add(title); center.Controls.Add(sub);
            center.Controls.Add(buttons); center.Controls.Add(rt); center.Controls.Add(recent);
            emptyPanel.Controls.Add(center);
            // Re-centred when the panel resizes and also when the table's own AutoSize changes,
            // for example after FillRecent adds links.
            emptyPanel.Resize += (s, e) => center.Location = new Point(Math.Max(0, (emptyPanel.Width - center.Width) / 2),
                Math.Max(0, (emptyPanel.Height - center.Height) / 2 - 20));
            center.SizeChanged += (s, e) => center.Location = new Point(Math.Max(0, (emptyPanel.Width - center.Width) / 2),
                Math.Max(0, (emptyPanel.Height - center.Height) / 2 - 20));
        }

        /// <summary>
        /// Reads the embedded "logo.png" resource. If that fails for any reason, the application
        /// icon is returned as a bitmap instead.
        /// </summary>
        private static Image LoadLogo()
        {
            try
            {
                // A Bitmap made from a stream needs that stream for as long as it lives, so it is
                // copied into a new Bitmap before both are disposed.
                using (var s = typeof(MainForm).Assembly.GetManifestResourceStream("logo.png"))
                using (var b = new Bitmap(s))
                    return new Bitmap(b);
            }
            catch { return Util.AppIcon.ToBitmap(); }
        }

        /// <summary>
        /// A primary button is filled with the accent colour and has no border. A secondary one is
        /// white with accent text and a 1-pixel accent border.
        /// </summary>
        private Button BigButton(string text, bool primary)
        {
            var b = new Button
            {
                Text = text, Size = new Size(170, 44), FlatStyle = FlatStyle.Flat,
                Font = Util.UiFontBold(10.5f), Margin = new Padding(6),
                BackColor = primary ? Accent : Color.White,
                ForeColor = primary ? Color.White : Accent, Cursor = Cursors.Hand
            };
            b.FlatAppearance.BorderColor = Accent;
            b.FlatAppearance.BorderSize = primary ? 0 : 1;
            return b;
        }

        /// <summary>
        /// Lists up to six recent paths that still exist, in the order Settings.RecentFiles gives
        /// them. Each link shows the file name, shows the full path as a tooltip and opens that
        /// file when clicked.
        /// </summary>
        private void FillRecent()
        {
            recentPanel.Controls.Clear();
            foreach (string path in Settings.RecentFiles.Where(File.Exists).Take(6))
            {
                string p = path;
                var l = new LinkLabel
                {
                    Text = Path.GetFileName(p), AutoSize = true, LinkColor = Accent,
                    Margin = new Padding(0, 3, 0, 3)
                };
                new ToolTip().SetToolTip(l, p);
                l.LinkClicked += (s, e) => LoadArchive(p);
                recentPanel.Controls.Add(l);
            }
            // When no recent file exists, a grey "없음" label stands in, so the section is not left
            // blank.
            if (recentPanel.Controls.Count == 0)
                recentPanel.Controls.Add(new Label { Text = "없음", ForeColor = Color.Silver, AutoSize = true });
        }

        /// <summary>
        /// The single switch between the empty and the loaded state. Passing ai null shows the
        /// start panel; otherwise the list is shown from the root folder. OnArchiveChanged runs
        /// first so that preview and thumbnail work for the previous archive is invalidated before
        /// the list is rebuilt.
        /// </summary>
        private void SetArchive(string path, string work, ArchiveInfo ai)
        {
            archivePath = path;
            workPath = work;
            info = ai;
            curDir = "";
            bool loaded = ai != null;
            emptyPanel.Visible = !loaded;
            split.Visible = loaded;
            pathBar.Visible = loaded;
            btnExtract.Enabled = btnTest.Enabled = btnInfo.Enabled = btnConvert.Enabled = loaded;
            // Add and delete also need Updatable, so a read-only format or an unwrapped tar leaves
            // them disabled while extract and test stay on.
            bool upd = loaded && Updatable;
            btnAdd.Enabled = btnDelete.Enabled = upd;
            Text = loaded ? Path.GetFileName(path) + " - WelleZo" : "WelleZo";
            OnArchiveChanged();
            if (loaded) ShowDir(); else { FillRecent(); stLeft.Text = "준비"; stRight.Text = ""; }
        }

        /// <summary>
        /// The filter joins Util.ArchiveExts as "*.ext" patterns and also accepts split-volume
        /// names such as "x.part1.rar", "x.7z.001" and "x.zip.001".
        /// </summary>
        private void OpenDialog()
        {
            using (var d = new OpenFileDialog())
            {
                d.Filter = "압축 파일|" + string.Join(";", Util.ArchiveExts.Select(e => "*" + e))
                           + ";*.part*.rar;*.7z.0*;*.zip.0*|모든 파일|*.*";
                d.Title = "압축 파일 열기";
                if (d.ShowDialog(this) == DialogResult.OK) LoadArchive(d.FileName);
            }
        }

        /// <summary>
        /// Opens the archive inside a modal progress job. The job writes its outcome into the
        /// captured locals result, work and err. On success the path goes to the recent list and
        /// SetArchive switches the view; on failure or cancel the current state is left unchanged.
        /// </summary>
        public void LoadArchive(string path)
        {
            if (!File.Exists(path))
            {
                Util.Error(this, "파일을 찾을 수 없습니다.\n" + path);
                return;
            }
            ArchiveInfo result = null;
            string work = path;
            string err = null;
            var ctx = ProgressForm.Run(this, "압축 파일 여는 중", c =>
            {
                c.Status("여는 중: " + Path.GetFileName(path));
                // .tar.gz .txz 는 7-Zip 이 한 겹만 벗기므로 직접 펼친다.
                if (Util.IsCompressedTar(path))
                {
                    // Unwrapping replaces work with a temporary tar path, which later makes
                    // Updatable false because workPath no longer equals archivePath.
                    work = Ops.UnwrapCompressedTar(path, c, out err);
                    // When unwrapping fails, result stays null and err holds the reason, which is
                    // reported below.
                    if (work == null) return;
                }
                // The password callback shows the original path in the prompt even when the file
                // being opened is the temporary tar.
                result = Ops.OpenArchive(work, null, w => c.AskPassword(path, w), c.IsCancelled, out err);
            });
            if (result == null)
            {
                // No error box appears when the job was cancelled or err is the cancel text "취소됨".
                if (err != null && err != "취소됨" && !ctx.Cancelled) Util.Error(this, Path.GetFileName(path) + "\n\n" + err);
                return;
            }
            Settings.AddRecent(path);
            SetArchive(path, work, result);
        }

        /// <summary>
        /// Re-reads workPath after a change, using the password already known and with no prompt or
        /// cancel callback. The current folder is kept if it still exists: after "docs\old" is
        /// deleted while it is shown, FindDir fails and the view falls back to the root.
        /// </summary>
        private void Reload()
        {
            string keep = curDir;
            string err;
            var fresh = Ops.OpenArchive(workPath, info.Password, null, null, out err);
            if (fresh == null) { Util.Error(this, err ?? "다시 읽지 못했습니다."); return; }
            info = fresh;
            curDir = info.FindDir(keep) != null ? keep : "";
            ShowDir();
        }

        // 종류별 아이콘. 쉘 아이콘 추출은 느리므로 확장자별로 한 번만 한다.
        private int IconFor(ArchiveEntry e)
        {
            // Folders share the key "<dir>"; files use their lowercase extension, so "Report.PDF"
            // and "notes.pdf" share the ".pdf" icon. The shell is asked for a dummy name such as
            // "x.pdf".
            string ext = e.IsDir ? "<dir>" : Path.GetExtension(e.Name).ToLowerInvariant();
            int idx;
            if (iconIndex.TryGetValue(ext, out idx)) return idx;
            var ic = ShellIcons.Get("x" + ext, e.IsDir, true);
            // A null icon returns -1 (no image) and is not cached, so the lookup is tried again
            // for the next entry with that extension.
            if (ic == null) return -1;
            icons.Images.Add(ic);
            // A large icon is added to thumbs at the same moment, keeping the two image lists at
            // the same count so that idx is valid in both views.
            AddLargeIcon("x" + ext, e.IsDir);
            idx = icons.Images.Count - 1;
            iconIndex[ext] = idx;
            return idx;
        }

        // 현재 경로의 내용을 목록에 채운다.
        private void ShowDir()
        {
            // An unknown curDir falls back to the root listing. Below the root, a ".." row with a
            // null Tag comes first; Selected, UpdateStatus and ActivateSelected all treat a null
            // Tag as that row.
            if (info == null) return;
            var dir = info.FindDir(curDir) ?? info.Root;
            list.BeginUpdate();
            list.Items.Clear();
            if (curDir.Length > 0)
            {
                var up = new ListViewItem("..") { ImageIndex = IconFor(new ArchiveEntry { IsDir = true, Name = ".." }), Tag = null };
                // Empty sub-items give the ".." row a cell in each of the other columns.
                for (int i = 1; i < list.Columns.Count; i++) up.SubItems.Add("");
                list.Items.Add(up);
            }
            IEnumerable<ArchiveEntry> kids = dir.Children;
            Func<ArchiveEntry, IComparable> key;
            switch (sortCol)
            {
                // Folders sort by the total size of the files under them, the same value shown in
                // the size column.
                case 1: key = x => x.IsDir ? DirSize(x) : x.Size; break;
                case 2: key = x => x.Packed; break;
                case 3: key = x => ShellIcons.TypeName(x.Name, x.IsDir); break;
                case 4: key = x => x.Modified; break;
                case 5: key = x => x.Crc; break;
                default: key = x => x.Name.ToLowerInvariant(); break;
            }
            // Folders always stay above files; the direction applies only within each group. A
            // descending size sort, for example, lists the largest folder first and then the
            // largest file.
            var ordered = sortDesc ? kids.OrderBy(x => x.IsDir ? 0 : 1).ThenByDescending(key)
                                   : kids.OrderBy(x => x.IsDir ? 0 : 1).ThenBy(key);
            foreach (var e in ordered)
            {
                long size = e.IsDir ? DirSize(e) : e.Size;
                var it = new ListViewItem(e.Name) { ImageIndex = IconFor(e), Tag = e };
                it.SubItems.Add(Util.FormatSize(size));
                // A negative packed size is shown as blank, and so is the packed size of a folder.
                it.SubItems.Add(e.IsDir || e.Packed < 0 ? "" : Util.FormatSize(e.Packed));
                it.SubItems.Add(ShellIcons.TypeName(e.Name, e.IsDir));
                // DateTime.MinValue marks an entry without a modification time, and it is left
                // blank.
                it.SubItems.Add(e.Modified == DateTime.MinValue ? "" : e.Modified.ToString("yyyy-MM-dd HH:mm"));
                it.SubItems.Add(e.Crc);
                it.SubItems.Add(e.Encrypted ? "🔒" : "");
                list.Items.Add(it);
            }
            list.EndUpdate();
            // The path box shows the archive name followed by the folders, so curDir "docs\img" in
            // a.zip reads "a.zip  ›  docs  ›  img".
            txtPath.Text = Path.GetFileName(archivePath) + (curDir.Length > 0 ? "  ›  " + curDir.Replace("\\", "  ›  ") : "");
            btnUp.Enabled = curDir.Length > 0;
            UpdateStatus();
            AfterShowDir();
        }

        /// <summary>
        /// Adds up file sizes recursively. A folder whose Children is null contributes 0.
        /// </summary>
        private static long DirSize(ArchiveEntry d)
        {
            long s = 0;
            if (d.Children != null) foreach (var c in d.Children) s += c.IsDir ? DirSize(c) : c.Size;
            return s;
        }

        /// <summary>
        /// The left label shows counts, total size and compressed size with a whole-number
        /// percentage; the right label shows the format flags. The ".." row is left out of the
        /// selected count.
        /// </summary>
        private void UpdateStatus()
        {
            if (info == null) return;
            int sel = list.SelectedItems.Cast<ListViewItem>().Count(i => i.Tag != null);
            long total = info.TotalSize;
            // The physical size of the archive is preferred, and the sum of packed sizes is used
            // when that is not positive. Example: 200 MB original and 50 MB on disk gives
            // 50×100/200 = 25%.
            long onDisk = info.PhysicalSize > 0 ? info.PhysicalSize : info.TotalPacked;
            string ratio = total > 0 ? " (" + (onDisk * 100 / Math.Max(1, total)) + "%)" : "";
            stLeft.Text = "파일 " + info.FileCount.ToString("N0") + "개, 폴더 " + info.DirCount.ToString("N0") + "개   ·   "
                + "원본 " + Util.FormatSize(total) + "  →  압축 " + Util.FormatSize(onDisk) + ratio
                + (sel > 0 ? "   ·   " + sel + "개 선택" : "");
            var parts = new List<string> { info.Type.ToUpperInvariant() };
            if (info.Method.Length > 0) parts.Add(info.Method);
            if (info.Solid) parts.Add("솔리드");
            if (info.AnyEncrypted) parts.Add("🔒 암호");
            // "읽기 전용" appears whenever adding and deleting are unavailable, including for an
            // unwrapped compressed tar.
            if (!Updatable) parts.Add("읽기 전용");
            stRight.Text = string.Join("  ·  ", parts);
        }

        // 상위 폴더로.
        private void GoUp()
        {
            // Cuts the last path segment off curDir and then reselects the folder just left. From
            // "docs\img" the view goes to "docs" and the "img" row is selected and scrolled into
            // view; from "docs" it goes to the root.
            if (curDir.Length == 0) return;
            string from = curDir;
            int p = curDir.LastIndexOf('\\');
            curDir = p < 0 ? "" : curDir.Substring(0, p);
            ShowDir();
            string name = from.Substring(from.LastIndexOf('\\') + 1);
            foreach (ListViewItem i in list.Items)
                if (i.Text == name) { i.Selected = i.Focused = true; i.EnsureVisible(); break; }
        }

        /// <summary>
        /// Entries behind the selected rows, with the ".." row (null Tag) dropped.
        /// </summary>
        private List<ArchiveEntry> Selected()
        {
            return list.SelectedItems.Cast<ListViewItem>().Select(i => i.Tag as ArchiveEntry).Where(e => e != null).ToList();
        }

        // 목록에서 고른 항목(Enter, 더블클릭)을 연다.
        private void ActivateSelected()
        {
            // Acts on the first selected row only. A folder is entered; a file is extracted to a
            // fresh temporary folder and opened from its full entry path there.
            if (list.SelectedItems.Count == 0) return;
            if (list.SelectedItems[0].Tag == null) { GoUp(); return; }
            var e = (ArchiveEntry)list.SelectedItems[0].Tag;
            if (e.IsDir) { curDir = e.Path; ShowDir(); return; }
            string tmp = ExtractToTemp(new List<ArchiveEntry> { e });
            if (tmp == null) return;
            // Extraction keeps each entry's folder path, so the file lies at tmp\e.Path rather
            // than directly in tmp.
            string file = Path.Combine(tmp, e.Path);
            if (!File.Exists(file)) return;
            try
            {
                // 압축 파일(zip 안의 zip 등)은 새 창에서 열고, 다른 파일은 편집하면 반영할 수 있게 감시한다.
                if (Util.IsArchive(file)) Process.Start(Application.ExecutablePath, Util.QuoteArg(file));
                else
                {
                    // The file opens in its associated program, and a watcher is started so that
                    // saved changes can be offered back to the archive.
                    Process.Start(new ProcessStartInfo(file) { UseShellExecute = true });
                    WatchForEdits(e, tmp, file);
                }
            }
            catch (Exception ex) { Util.Error(this, ex.Message); }
        }

        // 목록 선택 항목을 임시 폴더에 푼다.
        private string ExtractToTemp(List<ArchiveEntry> entries)
        {
            // Extracts the given entries, with their archive paths, into a new temporary folder
            // inside a progress job. It returns that folder, or null when the password is not
            // resolved, the extraction fails or it is cancelled.
            string tmp = Util.NewTempDir();
            bool ok = false;
            var ctx = ProgressForm.Run(this, "파일 준비 중", c =>
            {
                // A false result means no usable password; ok stays false and the caller receives
                // null.
                if (!PrepareDataPassword(c)) return;
                var r = SevenZip.Extract(workPath, tmp, info.Password,
                    entries.Select(x => x.Path).ToList(), "overwrite", c.Progress, c.IsCancelled);
                // Failures are collected for Ops.ShowErrors; a cancel adds nothing, so no error
                // box appears.
                if (!r.Ok) { if (!r.Cancelled) c.Errors.Add(r.ErrorText); return; }
                ok = true;
            });
            Ops.ShowErrors(this, ctx, "압축 풀기");
            return ok ? tmp : null;
        }

        // 데이터 암호를 쓰는 기능을 실행하기 전에 필요하면 한 번만 물어본다.
        private bool PrepareDataPassword(JobContext c)
        {
            // Archives without encrypted entries skip the prompt. Otherwise
            // Ops.ResolveDataPassword works on info, and AddFiles relies on info.Password holding
            // the result afterwards.
            if (!info.AnyEncrypted) return true;
            return Ops.ResolveDataPassword(info, w => c.AskPassword(archivePath, w), c.IsCancelled);
        }

        private void ExtractDialog()
        {
            // With selected entries, only those are extracted, through the local temp-and-move
            // path. Without a selection, the whole archive goes to Ops.Extract with the dialog's
            // options.
            if (info == null) return;
            var sel = Selected();
            using (var f = new ExtractForm(new List<string> { archivePath }, sel.Count > 0))
            {
                if (sel.Count > 0) f.Text = "선택한 " + sel.Count + "개 항목 풀기 - WelleZo";
                if (f.ShowDialog(this) != DialogResult.OK) return;
                if (sel.Count > 0)
                {
                    // A password typed in the dialog replaces the stored one before the selected
                    // entries are extracted with it.
                    if (f.Options.Password != null) info.Password = f.Options.Password;
                    ExtractSelectedTo(f.Options.Dest, f.Options.OpenFolder);
                }
                else Ops.Extract(this, new List<string> { archivePath }, f.Options);
            }
        }

        // 한 번의 클릭으로 풀기. 목록에서 고른 항목이 있으면 그것만 푼다.
        private void QuickExtract(ExtractMode mode, string dest)
        {
            // With a selection, mode is ignored and the entries go to dest, or to the archive's
            // own folder when dest is null. Without a selection, the whole archive is extracted in
            // the chosen mode, using the known password and opening the folder afterwards.
            if (info == null) return;
            if (Selected().Count > 0) { ExtractSelectedTo(dest ?? Path.GetDirectoryName(archivePath), true); return; }
            Ops.Extract(this, new List<string> { archivePath }, new ExtractOptions
            {
                Mode = mode, Dest = dest, Password = info.Password, OpenFolder = true, DeleteArchive = false
            });
        }

        // 목록에서 고른 항목을 dest 에 푼다.
        private void ExtractSelectedTo(string dest, bool openFolder)
        {
            // Extracts to a temporary folder and then moves each selected entry into dest,
            // following Settings.Overwrite. made collects the destination paths so that the first
            // one can be highlighted when the folder opens.
            var entries = Selected();
            if (entries.Count == 0) return;
            string tmp = ExtractToTemp(entries);
            if (tmp == null) return;
            var made = new List<string>();
            try
            {
                // 풀린 항목은 임시 폴더 안의 현재 경로 아래에 있다.
                string srcBase = curDir.Length > 0 ? Path.Combine(tmp, curDir) : tmp;
                // Selected entries are children of curDir, so each one was extracted to
                // tmp\curDir\name.
                foreach (var e in entries)
                {
                    string src = Path.Combine(srcBase, e.Name);
                    // An entry that did not come out of the extraction is skipped.
                    if (!File.Exists(src) && !Directory.Exists(src)) continue;
                    string dstPath = Path.Combine(dest, e.Name);
                    // In "rename" mode an existing file or folder is left alone, and the new one
                    // moves to the free name that Util.UniquePath returns.
                    if ((File.Exists(dstPath) || Directory.Exists(dstPath)) && Settings.Overwrite == "rename")
                    {
                        // 자동으로 이름을 붙여 본다
                        string d2 = Util.UniquePath(dstPath);
                        if (Directory.Exists(src)) Directory.Move(src, d2); else File.Move(src, d2);
                        made.Add(d2);
                        continue;
                    }
                    // "skip" is checked for files only; an existing folder of the same name still
                    // goes through Util.MoveInto.
                    if (File.Exists(dstPath) && Settings.Overwrite == "skip") continue;
                    Util.MoveInto(src, dest);
                    made.Add(dstPath);
                }
            }
            catch (Exception ex) { Util.Error(this, ex.Message); }
            // The temporary folder is removed afterwards, and a failure to remove it is ignored.
            try { Directory.Delete(tmp, true); } catch { }
            if (openFolder && made.Count > 0) Util.OpenFolder(dest, made[0]);
        }

        // 목록에서 고른 항목을 탐색기로 끌어다 놓으면 그 위치에 압축을 푼다.
        private void DragOut()
        {
            // Extraction happens before the drag starts, with its progress window shown, because
            // the drop target needs real file paths. The files stay in the temporary folder;
            // OnDragDrop ignores drops whose paths all start with Util.TempRoot.
            var entries = Selected();
            if (entries.Count == 0) return;
            string tmp = ExtractToTemp(entries);
            if (tmp == null) return;
            string baseDir = curDir.Length > 0 ? Path.Combine(tmp, curDir) : tmp;
            // Paths are built as curDir-relative names under the temporary folder, and names that
            // were not extracted are dropped.
            var paths = entries.Select(e => Path.Combine(baseDir, e.Name)).Where(p => File.Exists(p) || Directory.Exists(p)).ToArray();
            if (paths.Length == 0) return;
            var data = new DataObject(DataFormats.FileDrop, paths);
            list.DoDragDrop(data, DragDropEffects.Copy | DragDropEffects.Move);
        }

        // 압축 파일을 고치고 암호를 유지하려면 풀 때와 같은 암호를 다시 넘겨야 한다.
        private List<string> PasswordArgs()
        {
            // Without a known password the list is empty. Otherwise it holds -p with the password,
            // plus -mhe=on for a 7z with encrypted headers, or -mem=AES256 for a zip that has an
            // AES entry, so that added or updated entries get the same protection.
            var r = new List<string>();
            if (string.IsNullOrEmpty(info.Password)) return r;
            r.Add("-p" + info.Password);
            string t = info.Type.ToLowerInvariant();
            if (t == "7z" && info.HeadersEncrypted) r.Add("-mhe=on");
            if (t == "zip" && info.Entries.Any(e => e.Method.Contains("AES"))) r.Add("-mem=AES256");
            return r;
        }

        // ---------------------------------------------------------------
        // 추가 / 삭제 / 이름 바꾸기 / 정보 / 변환 / 해시 / 새로 압축
        // ---------------------------------------------------------------
        private void AddDialog()
        {
            // Picks several files and adds them to the folder shown now.
            using (var d = new OpenFileDialog { Multiselect = true, Title = "압축 파일에 추가할 파일 선택" })
                if (d.ShowDialog(this) == DialogResult.OK) AddFiles(d.FileNames.ToList());
        }

        // files 를 지금 보고 있는 폴더에 넣는다.
        private void AddFiles(List<string> files)
        {
            // Refused when no archive is loaded or Updatable is false.
            if (info == null || !Updatable)
            {
                Util.Error(this, "이 형식은 파일을 추가할 수 없습니다. (7z, zip, tar, wim 만 가능)");
                return;
            }
            if (info.AnyEncrypted && string.IsNullOrEmpty(info.Password))
            {
                // 새 파일은 기존 암호로 들어간다. 암호가 달라지면 압축 파일이 둘로 갈라지므로,
                // 모르는 암호로는 추가하지 않는다.
                ProgressForm.Run(this, "비밀번호 확인", c => PrepareDataPassword(c));
                if (string.IsNullOrEmpty(info.Password)) return;
            }
            // 7-Zip 은 상대 경로로 들어간다. 압축 파일 안의 현재 폴더로 들어가야 하므로
            // 그 위치로 옮길 폴더를 따로 만든다.
            string target = curDir;
            // curDir is copied into target before the job starts, so the folder the files are
            // added to does not change while the job runs.
            var ctx = ProgressForm.Run(this, "파일 추가", c =>
            {
                c.Status("추가하는 중: " + Path.GetFileName(archivePath));
                string workDir;
                List<string> list;
                // At the root, the first file's folder becomes 7-Zip's working folder. Files in
                // that folder are listed by bare name and others by full path: C:\a\x.txt and
                // C:\b\y.txt give workDir C:\a and the list "x.txt", "C:\b\y.txt".
                if (target.Length == 0)
                {
                    workDir = Path.GetDirectoryName(files[0]);
                    list = files.Select(f => Path.GetDirectoryName(f) == workDir ? Path.GetFileName(f) : f).ToList();
                }
                else
                {
                    // Below the root, the files are copied into a temporary tree that mirrors the
                    // target. With curDir "docs", C:\a\x.txt is copied to tmp\docs\x.txt and
                    // listed as "docs\x.txt", so it lands in the archive's docs folder.
                    workDir = Util.NewTempDir();
                    string dst = Path.Combine(workDir, target);
                    Directory.CreateDirectory(dst);
                    foreach (var f in files) CopyTree(f, Path.Combine(dst, Path.GetFileName(f)));
                    list = files.Select(f => Path.Combine(target, Path.GetFileName(f))).ToList();
                }
                // "a" adds the entries named in the list file. -bsp1 sends progress to stdout,
                // -bso0 silences normal output, -scc and -scs set the console and list-file
                // charsets to UTF-8, and -y answers prompts with yes.
                var args = new List<string> { "a", workPath, "@" + SevenZip.WriteListFile(list),
                                              "-bsp1", "-bso0", "-sccUTF-8", "-scsUTF-8", "-y" };
                args.AddRange(PasswordArgs());
                var r = SevenZip.Run(args, workDir, c.Progress, c.IsCancelled);
                if (!r.Ok && !r.Cancelled) c.Errors.Add(r.ErrorText);
            });
            Ops.ShowErrors(this, ctx, "파일 추가");
            // Cached preview and thumbnail extractions describe the old contents, so the next
            // request extracts again.
            previewDir = thumbDir = null;
            // Reload runs even after an error or cancel, so the list matches what the archive now
            // holds.
            Reload();
        }

        /// <summary>
        /// Copies a file or a whole folder tree, overwriting files that already exist at the
        /// destination.
        /// </summary>
        private static void CopyTree(string src, string dst)
        {
            if (Directory.Exists(src))
            {
                Directory.CreateDirectory(dst);
                foreach (string s in Directory.GetFileSystemEntries(src))
                    CopyTree(s, Path.Combine(dst, Path.GetFileName(s)));
            }
            else File.Copy(src, dst, true);
        }

        private void DeleteSelected()
        {
            var sel = Selected();
            // Needs a selection and an updatable archive. The confirmation dialog warns that the
            // deletion cannot be undone.
            if (sel.Count == 0 || info == null || !Updatable) return;
            if (MessageBox.Show(this, "선택한 " + sel.Count + "개 항목을 압축 파일에서 삭제할까요?\n이 작업은 되돌릴 수 없습니다.",
                    "WelleZo", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            var paths = new List<string>();
            // A selected folder is expanded to itself plus every descendant, so its contents are
            // deleted too.
            foreach (var e in sel) Collect(e, paths);
            var ctx = ProgressForm.Run(this, "삭제", c =>
            {
                var r = SevenZip.Delete(workPath, info.Password, paths, c.Progress, c.IsCancelled);
                if (!r.Ok && !r.Cancelled) c.Errors.Add(r.ErrorText);
            });
            Ops.ShowErrors(this, ctx, "삭제");
            Reload();
        }

        /// <summary>
        /// Walks the tree depth-first, a folder before its children. Entries flagged Implicit are
        /// not listed themselves, but their children are.
        /// </summary>
        private static void Collect(ArchiveEntry e, List<string> paths)
        {
            if (!e.Implicit) paths.Add(e.Path);
            if (e.IsDir && e.Children != null) foreach (var c in e.Children) Collect(c, paths);
        }

        // 선택한 한 항목의 이름을 바꾼다. 폴더면 속한 파일들도 함께 바뀐다.
        private void RenameSelected()
        {
            // The entry and its descendants are renamed as one list of old-to-new pairs. For
            // e.Path "docs\old" and the name "new", the prefix is "docs\" and the new path
            // "docs\new"; a child "docs\old\a.txt" maps to "docs\new\a.txt".
            var sel = Selected();
            if (sel.Count != 1 || !Updatable) return;
            var e = sel[0];
            string name = Prompt("이름 바꾸기", "새 이름:", e.Name);
            // An empty name, a cancelled prompt or an unchanged name does nothing.
            if (string.IsNullOrEmpty(name) || name == e.Name) return;
            if (name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            {
                Util.Error(this, "이름에 쓸 수 없는 문자가 있습니다.");
                return;
            }
            // The folder prefix keeps its trailing backslash; an entry at the root gets "".
            string folder = e.Path.Contains("\\") ? e.Path.Substring(0, e.Path.LastIndexOf('\\') + 1) : "";
            string newPath = folder + name;
            var paths = new List<string>();
            Collect(e, paths);
            var pairs = paths.Select(p => new KeyValuePair<string, string>(p, newPath + p.Substring(e.Path.Length))).ToList();
            // Runs directly on the UI thread, with no progress window or cancel.
            var r = SevenZip.Rename(workPath, info.Password, pairs);
            if (!r.Ok) Util.Error(this, r.ErrorText);
            Reload();
        }

        /// <summary>
        /// Returns the trimmed text after OK, and null after cancel or close.
        /// </summary>
        private string Prompt(string title, string label, string value)
        {
            using (var f = new DialogBase(title + " - WelleZo", 400, 130))
            {
                var l = new Label { Text = label, Location = new Point(16, 18), AutoSize = true };
                var t = new TextBox { Text = value, Location = new Point(16, 42), Size = new Size(368, 24) };
                var ok = new Button { Text = "확인", DialogResult = DialogResult.OK, Location = new Point(210, 84), Size = new Size(84, 30) };
                var no = new Button { Text = "취소", DialogResult = DialogResult.Cancel, Location = new Point(300, 84), Size = new Size(84, 30) };
                f.Controls.AddRange(new Control[] { l, t, ok, no });
                f.AcceptButton = ok; f.CancelButton = no;
                // Preselects the name without its extension: for "report.pdf" the dot is at 6, so
                // "report" is selected. A leading dot (".env", index 0) or no dot selects the
                // whole text.
                f.Shown += (s, e) => { int d = value.LastIndexOf('.'); t.Select(0, d > 0 ? d : value.Length); t.Focus(); };
                return f.ShowDialog(this) == DialogResult.OK ? t.Text.Trim() : null;
            }
        }

        /// <summary>
        /// The on-disk size comes from the archive file itself, not from PhysicalSize. A compressed
        /// tar therefore reports its compressed file. Ratio example: 1000 bytes original and 250 on
        /// disk gives "25.0%"; zero total shows "-".
        /// </summary>
        private void ShowInfo()
        {
            if (info == null) return;
            var fi = new FileInfo(archivePath);
            long total = info.TotalSize, onDisk = fi.Length;
            string text =
                "파일: " + archivePath + "\n\n"
                + "형식: " + info.Type + "\n"
                + (info.Method.Length > 0 ? "압축 방식: " + info.Method + "\n" : "")
                + "솔리드: " + (info.Solid ? "예" : "아니오") + "\n"
                + "암호: " + (info.HeadersEncrypted ? "예 (파일 이름까지 암호화)" : info.AnyEncrypted ? "예" : "없음") + "\n\n"
                + "파일 수: " + info.FileCount.ToString("N0") + "개,  폴더 수: " + info.DirCount.ToString("N0") + "개\n"
                + "원본 크기: " + Util.FormatSize(total) + " (" + total.ToString("N0") + " 바이트)\n"
                + "압축 파일 크기: " + Util.FormatSize(onDisk) + " (" + onDisk.ToString("N0") + " 바이트)\n"
                + "압축률: " + (total > 0 ? (onDisk * 100.0 / total).ToString("0.0") + "%" : "-") + "\n"
                + "수정한 날짜: " + fi.LastWriteTime.ToString("yyyy-MM-dd HH:mm:ss")
                + (info.Comment.Length > 0 ? "\n\n설명:\n" + info.Comment : "");
            MessageBox.Show(this, text, "압축 파일 정보 - WelleZo", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private void ConvertArchive()
        {
            if (info == null) return;
            // Proposes zip as the target for a 7z archive and 7z for any other format.
            using (var f = new CompressForm(new List<string> { archivePath }, info.Type.ToLowerInvariant() == "7z" ? "zip" : "7z")
            { Text = "형식 변환 - WelleZo" })
            {
                if (f.ShowDialog(this) == DialogResult.OK) Ops.Convert(this, archivePath, f.Options);
            }
        }

        // 선택한 항목(또는 현재 압축 파일)의 해시를 구한다.
        private void HashSelected()
        {
            // With selected entries they are extracted and hashed. With none, the open archive
            // file is hashed. With no archive loaded, the user picks files.
            var sel = Selected();
            if (info != null && sel.Count > 0)
            {
                string tmp = ExtractToTemp(sel);
                if (tmp == null) return;
                string baseDir = curDir.Length > 0 ? Path.Combine(tmp, curDir) : tmp;
                // Paths follow the same curDir\name layout as ExtractSelectedTo. The temporary
                // folder stays in place for the hash window to read.
                new HashForm(sel.Select(e => Path.Combine(baseDir, e.Name))).Show(this);
            }
            else if (archivePath != null)
                new HashForm(new[] { archivePath }).Show(this);
            else
            {
                using (var d = new OpenFileDialog { Multiselect = true, Title = "해시를 계산할 파일 선택" })
                    if (d.ShowDialog(this) == DialogResult.OK) new HashForm(d.FileNames).Show(this);
            }
        }

        /// <summary>
        /// Lets the user pick several files and passes them to Compress.
        /// </summary>
        private void NewFromFiles()
        {
            using (var d = new OpenFileDialog { Multiselect = true, Title = "압축할 파일 선택" })
                if (d.ShowDialog(this) == DialogResult.OK) Compress(d.FileNames.ToList());
        }

        /// <summary>
        /// Lets the user pick one folder and passes it, as a single item, to Compress.
        /// </summary>
        private void NewFromFolder()
        {
            using (var d = new FolderBrowserDialog { Description = "압축할 폴더 선택" })
                if (d.ShowDialog(this) == DialogResult.OK) Compress(new List<string> { d.SelectedPath });
        }

        /// <summary>
        /// Runs the compress dialog and job. Opening the result is offered only when exactly one
        /// archive was produced, it exists, and there was no error or cancel.
        /// </summary>
        private void Compress(List<string> files)
        {
            using (var f = new CompressForm(files, null))
            {
                if (f.ShowDialog(this) != DialogResult.OK) return;
                var ctx = Ops.Compress(this, f.Options);
                if (ctx.Done.Count == 1 && !ctx.Cancelled && ctx.Errors.Count == 0 && File.Exists(ctx.Done[0]))
                {
                    if (MessageBox.Show(this, "압축을 마쳤습니다.\n" + ctx.Done[0] + "\n\n만든 압축 파일을 열어 볼까요?",
                            "WelleZo", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                        LoadArchive(ctx.Done[0]);
                }
            }
        }

        private void OnDragEnter(object sender, DragEventArgs e)
        {
            // Only file drops are accepted, and they are shown as a copy.
            e.Effect = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        }

        /// <summary>
        /// A drop of a single archive file opens it, or is added to the open archive if the user
        /// chooses. Other drops are added to the open updatable archive, or else become a new
        /// archive.
        /// </summary>
        private void OnDragDrop(object sender, DragEventArgs e)
        {
            var files = (e.Data.GetData(DataFormats.FileDrop) as string[] ?? new string[0]).ToList();
            if (files.Count == 0) return;
            // 이 프로그램이 끌어낸 임시 폴더의 파일이 다시 떨어진 것은 무시한다.
            if (files.All(f => f.StartsWith(Util.TempRoot, StringComparison.OrdinalIgnoreCase))) return;
            // BeginInvoke lets the drop handler return before any dialog or progress window opens.
            BeginInvoke(new Action(() =>
            {
                // 압축 파일 하나는 “열기” 로 본다. 열려 있는 것이 있으면 거기에 추가할지 묻는다.
                if (files.Count == 1 && File.Exists(files[0]) && Util.IsArchive(files[0]))
                {
                    // The question is asked only when an updatable archive is open; otherwise the
                    // dropped archive is simply opened.
                    if (info == null || !Updatable
                        || MessageBox.Show(this, "이 압축 파일을 열까요?\n\n[예] 열기   [아니요] 현재 압축 파일에 추가",
                               "WelleZo", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                    { LoadArchive(files[0]); return; }
                }
                // Several files, or a single non-archive file, are added when possible and
                // otherwise handed to the compress dialog.
                if (info != null && Updatable) AddFiles(files);
                else Compress(files);
            }));
        }

        /// <summary>
        /// Ctrl+O, N, E and T work from any control thanks to KeyPreview. Ctrl+A, Backspace,
        /// Delete, F2 and F3 act only while the list has focus.
        /// </summary>
        private void OnKey(object sender, KeyEventArgs e)
        {
            if (e.Control && e.KeyCode == Keys.O) { OpenDialog(); e.Handled = true; return; }
            if (e.Control && e.KeyCode == Keys.N) { NewFromFiles(); e.Handled = true; return; }
            if (e.Control && e.KeyCode == Keys.E) { ExtractDialog(); e.Handled = true; return; }
            // Ctrl+T is consumed even with no archive loaded; it just does nothing then.
            if (e.Control && e.KeyCode == Keys.T) { if (info != null) ToggleThumbs(); e.Handled = true; return; }
            if (e.Control && e.KeyCode == Keys.A && list.Focused)
            {
                // Select-all leaves the ".." row unselected.
                foreach (ListViewItem i in list.Items) i.Selected = i.Tag != null;
                e.Handled = true; return;
            }
            if (!list.Focused) return;
            if (e.KeyCode == Keys.Back) { GoUp(); e.Handled = true; }
            else if (e.KeyCode == Keys.Delete) { DeleteSelected(); e.Handled = true; }
            else if (e.KeyCode == Keys.F2) { RenameSelected(); e.Handled = true; }
            else if (e.KeyCode == Keys.F3) { TogglePreview(); e.Handled = true; }
        }

        // ---------------------------------------------------------------
        // 미리보기 / 썸네일
        // ---------------------------------------------------------------

        private SplitContainer BuildSplit()
        {
            // The list sits in Panel1. The preview panel is Panel2 with a fixed width and starts
            // collapsed.
            split = new SplitContainer
            {
                Dock = DockStyle.Fill, FixedPanel = FixedPanel.Panel2, Panel2Collapsed = true,
                BackColor = Color.FromArgb(229, 231, 235), SplitterWidth = 1
            };
            split.Panel1.Controls.Add(list);
            var pv = new Panel { Dock = DockStyle.Fill, BackColor = Color.White, Padding = new Padding(12) };
            pvTitle = new Label { Dock = DockStyle.Top, Height = 28, Font = Util.UiFontBold(10f), AutoEllipsis = true };
            pvNote = new Label { Dock = DockStyle.Top, Height = 22, ForeColor = Color.Gray, AutoEllipsis = true };
            pvImage = new PictureBox { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, Visible = false, BackColor = Color.FromArgb(248, 249, 252) };
            pvText = new TextBox
            {
                Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both,
                WordWrap = false, Font = new Font("Consolas", 9f), BackColor = Color.FromArgb(248, 249, 252),
                BorderStyle = BorderStyle.None, Visible = false
            };
            // Fill controls are added before the Top labels, so pvTitle ends up topmost, pvNote
            // under it, and the image or text fills the rest.
            pv.Controls.Add(pvImage); pv.Controls.Add(pvText);
            pv.Controls.Add(pvNote); pv.Controls.Add(pvTitle);
            split.Panel2.Controls.Add(pv);
            previewTimer = new System.Windows.Forms.Timer { Interval = 250 };
            previewTimer.Tick += (s, e) => { previewTimer.Stop(); DoPreview(); };
            thumbs = new ImageList { ColorDepth = ColorDepth.Depth32Bit, ImageSize = new Size(96, 96) };
            // thumbs serves as the icon view's image list, which ToggleThumbs switches on.
            list.LargeImageList = thumbs;
            return split;
        }

        private ToolStripItem BuildPreviewButton()
        {
            // Toolbar toggle for the preview pane, also bound to F3 in OnKey.
            btnPreview = new ToolStripButton("미리보기", Glyph('\uE8FF'), (s, e) => TogglePreview())
            { TextImageRelation = TextImageRelation.ImageAboveText, ToolTipText = "미리보기 창 (F3)" };
            return btnPreview;
        }
        private ToolStripItem BuildViewButton()
        {
            // Toolbar toggle for the thumbnail view, also bound to Ctrl+T in OnKey.
            btnThumbs = new ToolStripButton("썸네일", Glyph('\uE91B'), (s, e) => ToggleThumbs())
            { TextImageRelation = TextImageRelation.ImageAboveText, ToolTipText = "이미지를 썸네일로 보기 (Ctrl+T)" };
            return btnThumbs;
        }
        // 도구 메뉴: 해시 계산 · 손상된 압축 파일 복구 · 분할 파일 합치기 · 성능 측정.
        private ToolStripItem BuildToolsMenu()
        {
            // Groups the hash, repair, merge and benchmark tools under one drop-down without an
            // arrow.
            var menu = new ToolStripDropDownButton("도구", Glyph('\uE90F'))
            { TextImageRelation = TextImageRelation.ImageAboveText, ShowDropDownArrow = false };
            menu.DropDownItems.Add("해시 계산 (CRC32 · MD5 · SHA)", null, (s, e) => HashSelected());
            menu.DropDownItems.Add("손상된 압축 파일 복구...", null, (s, e) => RepairArchive());
            menu.DropDownItems.Add("분할 파일 합치기 (.001, .002 ...)...", null, (s, e) => MergeSplits());
            menu.DropDownItems.Add(new ToolStripSeparator());
            menu.DropDownItems.Add("압축 성능 측정 (벤치마크)", null, (s, e) => Benchmark());
            return menu;
        }

        private void TogglePreview()
        {
            // Opening the pane gives it up to 420 pixels, or half the width if that is smaller,
            // while the list keeps at least 200. Width 1000 puts the splitter at 580; width 300
            // gives 150, raised to 200.
            previewOn = !previewOn;
            btnPreview.Checked = previewOn;
            split.Panel2Collapsed = !previewOn;
            if (previewOn)
            {
                split.SplitterDistance = Math.Max(200, split.Width - Math.Min(420, split.Width / 2));
                DoPreview();
            }
        }

        private void ToggleThumbs()
        {
            // Switching to the icon view also starts loading thumbnails for the folder shown.
            thumbMode = !thumbMode;
            btnThumbs.Checked = thumbMode;
            list.View = thumbMode ? View.LargeIcon : View.Details;
            if (thumbMode) LoadThumbnails();
        }

        private void OnArchiveChanged()
        {
            // Bumping both counters makes in-flight preview and thumbnail threads discard their
            // results. The edit watchers are disposed so that edits to files from the previous
            // archive are not pushed into the new one.
            previewSeq++; thumbSeq++;
            foreach (var w in watches) w.Dispose();
            watches.Clear();
            previewDir = thumbDir = null;
            if (pvImage != null) ShowPreviewMessage("", "");
            // Once more than 200 large images have piled up, both image lists and the extension
            // cache are cleared together, keeping their indexes aligned; the next ShowDir refills
            // them through IconFor.
            if (thumbs != null && thumbs.Images.Count > 200)
            {
                icons.Images.Clear();
                thumbs.Images.Clear();
                iconIndex.Clear();
            }
        }

        private void AfterShowDir()
        {
            // Runs at the end of each ShowDir so that thumbnails and the preview follow the newly
            // shown folder.
            if (thumbMode) LoadThumbnails();
            if (previewOn) SchedulePreview();
        }

        /// <summary>
        /// Draws the 48-pixel shell icon centred on a 96×96 canvas, at offset 24 on each side. A
        /// bitmap is added even when no icon is found, so that thumbs stays the same length as
        /// icons.
        /// </summary>
        private void AddLargeIcon(string name, bool isDir)
        {
            if (thumbs == null) return;
            var large = ShellIcons.Get(name, isDir, false);
            var big = new Bitmap(96, 96);
            using (var g = Graphics.FromImage(big))
            {
                if (large != null) g.DrawIcon(large, new Rectangle(24, 24, 48, 48));
            }
            thumbs.Images.Add(big);
        }

        private void SchedulePreview()
        {
            // Restarting the timer means several selection changes within 250 ms lead to one
            // DoPreview.
            if (!previewOn) return;
            previewTimer.Stop();
            previewTimer.Start();
        }

        /// <summary>
        /// Shows only the title and note lines. The previous preview image is disposed so its
        /// memory is released.
        /// </summary>
        private void ShowPreviewMessage(string title, string note)
        {
            pvTitle.Text = title;
            pvNote.Text = note;
            pvImage.Visible = pvText.Visible = false;
            if (pvImage.Image != null) { var o = pvImage.Image; pvImage.Image = null; o.Dispose(); }
        }

        // 선택한 항목을 푼 임시 파일로 미리본다. 32MB 보다 큰 것은 풀지 않는다.
        private void DoPreview()
        {
            // Shows a summary for zero or several selected rows, folder details for a folder, and
            // file content otherwise. The entry is extracted into the shared previewDir on a
            // background thread, and the result is marshalled back to the UI thread.
            if (!previewOn || info == null) return;
            // This request's generation number; a later call or an archive change makes it stale.
            int seq = ++previewSeq;
            var sel = Selected();
            if (sel.Count != 1)
            {
                // For several selected rows the note is the summed size of the selected files,
                // with folders counted as 0.
                ShowPreviewMessage(sel.Count > 1 ? sel.Count + "개 선택" : Path.GetFileName(archivePath),
                    sel.Count > 1 ? Util.FormatSize(sel.Sum(x => x.IsDir ? 0 : x.Size)) : "파일을 선택하면 내용을 미리 볼 수 있습니다.");
                return;
            }
            var e = sel[0];
            if (e.IsDir) { ShowPreviewMessage(e.Name, "폴더 · " + e.Children.Count + "개 항목"); return; }
            string note = Util.FormatSize(e.Size) + (e.Modified == DateTime.MinValue ? "" : " · " + e.Modified.ToString("yyyy-MM-dd HH:mm"));
            // Oversized files are refused before any extraction.
            if (e.Size > PreviewLimit) { ShowPreviewMessage(e.Name, note + " · 32MB 보다 큰 파일은 미리보기하지 않습니다."); return; }
            // Encrypted entries are not previewed until a password is known, because the
            // background thread cannot prompt.
            if (e.Encrypted && string.IsNullOrEmpty(info.Password))
            {
                ShowPreviewMessage(e.Name, note + " · 🔒 암호화된 파일 - 더블클릭해서 여세요.");
                return;
            }
            ShowPreviewMessage(e.Name, note + " · 불러오는 중...");
            if (previewDir == null) previewDir = Util.NewTempDir();
            // Values are copied into locals so the thread keeps using this archive and password
            // even if the fields change while it runs.
            string dir = previewDir, work = workPath, pw = info.Password;
            new Thread(() =>
            {
                string file = Path.Combine(dir, e.Path);
                string err = null;
                // An entry already extracted into previewDir is read again without calling 7-Zip.
                if (!File.Exists(file))
                {
                    var r = SevenZip.Extract(work, dir, pw, new List<string> { e.Path }, "overwrite", null, null);
                    if (!r.Ok) err = r.ErrorText;
                }
                object content = null;
                if (err == null)
                {
                    try { content = LoadPreview(file); }
                    catch (Exception ex) { err = ex.Message; }
                }
                try
                {
                    // BeginInvoke can throw once the form is gone; that exception is swallowed and
                    // the result dropped.
                    BeginInvoke(new Action(() =>
                    {
                        // A newer request has started, so this result is not shown and an image
                        // result is disposed.
                        if (seq != previewSeq)
                        {
                            (content as IDisposable)?.Dispose();
                            return;
                        }
                        if (err != null) ShowPreviewMessage(e.Name, "미리보기 실패: " + err);
                        else
                        {
                            ShowPreviewMessage(e.Name, note);
                            // LoadPreview returns either an Image or a string, so anything that is
                            // not an image is shown as text.
                            if (content is Image img)
                            {
                                pvImage.Image = img;
                                pvImage.Visible = true;
                                pvNote.Text = note + " · " + img.Width + "×" + img.Height;
                            }
                            else
                            {
                                pvText.Text = (string)content;
                                pvText.Visible = true;
                            }
                        }
                    }));
                }
                catch { }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Reads the whole file. An image extension is tried as a picture first, and a failed
        /// decode falls through to the text and hex path. Files with a zero byte in the first 8192
        /// bytes are shown as a hex dump of up to 0x10000 bytes; others are decoded as text of up
        /// to 1 MB.
        /// </summary>
        private static object LoadPreview(string file)
        {
            string ext = Path.GetExtension(file).ToLowerInvariant();
            byte[] data = File.ReadAllBytes(file);
            if (ImageExts.Contains(ext))
            {
                try
                {
                    // The image is copied into a new Bitmap, so the memory stream can be disposed
                    // while the result stays valid.
                    using (var ms = new MemoryStream(data))
                    using (var src = System.Drawing.Image.FromStream(ms))
                        return new Bitmap(src);
                }
                catch { }
            }
            // 앞쪽 8KB 에 0 바이트가 있으면 바이너리로 보고 16진수로 보여 준다.
            int probe = Math.Min(data.Length, 8192);
            // Scanning stops at the first zero byte, which marks the file as binary.
            bool bin = false;
            for (int i = 0; i < probe; i++) if (data[i] == 0) { bin = true; break; }
            return bin ? HexDump(data, 0x10000) : DecodeText(data, 1024 * 1024);
        }

        private static string DecodeText(byte[] d, int max)
        {
            // count is capped at max. A UTF-16LE byte order mark (FF FE) selects Unicode decoding
            // of the bytes after it.
            int count = Math.Min(d.Length, max);
            string s;
            // Otherwise the cut point moves back past UTF-8 continuation bytes (10xxxxxx) to the
            // lead byte, so the last character is dropped whole rather than split.
            if (count >= 2 && d[0] == 0xFF && d[1] == 0xFE) s = Encoding.Unicode.GetString(d, 2, count - 2);
            else
            {
                while (count < d.Length && count > 0 && (d[count] & 0xC0) == 0x80) count--;   // UTF-8 글자 중간에서 자르지 않는다
                // A UTF-8 byte order mark (EF BB BF) is skipped. The strict decoder throws on
                // invalid UTF-8, and the catch then decodes the same bytes with code page 949.
                int bom = count >= 3 && d[0] == 0xEF && d[1] == 0xBB && d[2] == 0xBF ? 3 : 0;
                try { s = new UTF8Encoding(false, true).GetString(d, bom, count - bom); }
                catch (DecoderFallbackException) { s = Encoding.GetEncoding(949).GetString(d, 0, count); }
            }
            // Line endings are normalised to CRLF for the TextBox. "a\nb\r\nc" first becomes
            // "a\nb\nc" and then "a\r\nb\r\nc".
            s = s.Replace("\r\n", "\n").Replace("\n", "\r\n");
            // The truncation note is added only when the file is longer than max.
            if (d.Length > max) s += "\r\n\r\n… (처음 1MB 만 표시)";
            return s;
        }

        /// <summary>
        /// Each line has an 8-digit hex offset, 16 bytes as two-digit hex with an extra space after
        /// the eighth, then the printable ASCII (32–126) with other bytes as '.'. A short last line
        /// is padded with spaces so its ASCII column lines up.
        /// </summary>
        private static string HexDump(byte[] d, int max)
        {
            int count = Math.Min(d.Length, max);
            var sb = new StringBuilder();
            for (int i = 0; i < count; i += 16)
            {
                sb.Append(i.ToString("X8")).Append("  ");
                for (int j = 0; j < 16; j++)
                    sb.Append(i + j < count ? d[i + j].ToString("X2") + " " : "   ").Append(j == 7 ? " " : "");
                sb.Append(" ");
                for (int j = 0; j < 16 && i + j < count; j++)
                {
                    byte b = d[i + j];
                    sb.Append(b < 32 || b >= 127 ? '.' : (char)b);
                }
                sb.Append("\r\n");
            }
            if (d.Length > max) sb.Append("… (처음 64KB 만 표시)");
            return sb.ToString();
        }

        // 이 폴더의 이미지 항목에 썸네일을 붙인다. 한 장씩 화면을 갱신한다.
        private void LoadThumbnails()
        {
            // Collects the image entries of the shown folder, extracts the missing ones into
            // thumbDir in a single batch, then decodes each one into a 96-pixel and a 16-pixel
            // picture. The pictures are attached on the UI thread, one item at a time.
            if (info == null) return;
            int seq = ++thumbSeq;
            // Targets are image files within PreviewLimit that are not encrypted, or whose
            // password is already known.
            var targets = list.Items.Cast<ListViewItem>().Where(it => it.Tag is ArchiveEntry)
                .Select(it => new { Item = it, E = (ArchiveEntry)it.Tag })
                .Where(x => !x.E.IsDir && x.E.Size <= PreviewLimit && ImageExts.Contains(Path.GetExtension(x.E.Name).ToLowerInvariant())
                            && (!x.E.Encrypted || !string.IsNullOrEmpty(info.Password))).ToList();
            if (targets.Count == 0) return;
            if (thumbDir == null) thumbDir = Util.NewTempDir();
            string dir = thumbDir, work = workPath, pw = info.Password;
            // This progress text is replaced by UpdateStatus once the thread finishes.
            stLeft.Text = "썸네일 만드는 중... (" + targets.Count + "개)";
            new Thread(() =>
            {
                // Entries already extracted into thumbDir are not extracted again.
                var need = targets.Where(t => !File.Exists(Path.Combine(dir, t.E.Path))).Select(t => t.E.Path).ToList();
                if (need.Count > 0)
                    SevenZip.Extract(work, dir, pw, need, "overwrite", null, () => seq != thumbSeq);
                foreach (var t in targets)
                {
                    // A newer generation ends the thread without touching the list.
                    if (seq != thumbSeq) return;
                    Bitmap big, small;
                    try
                    {
                        // Image.FromFile keeps the file locked until disposed, so both sizes are
                        // drawn before the using block releases it. An unreadable image is
                        // skipped.
                        using (var src = System.Drawing.Image.FromFile(Path.Combine(dir, t.E.Path)))
                        {
                            big = Fit(src, 96);
                            small = Fit(src, 16);
                        }
                    }
                    catch { continue; }
                    var item = t.Item;
                    try
                    {
                        BeginInvoke(new Action(() =>
                        {
                            // Checked again on the UI thread, because the generation can change
                            // between the thread's check and this callback.
                            if (seq != thumbSeq) return;
                            // small and big are added together, so the new last index in thumbs is
                            // also the last index in icons, and one ImageIndex fits both views.
                            icons.Images.Add(small);
                            thumbs.Images.Add(big);
                            item.ImageIndex = thumbs.Images.Count - 1;
                        }));
                    }
                    catch { return; }
                }
                // The final status refresh replaces the "making thumbnails" text, but only if this
                // generation is still current.
                try { BeginInvoke(new Action(() => { if (seq == thumbSeq) UpdateStatus(); })); } catch { }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Scales to fit inside a size×size square, keeping the aspect ratio and centring. For a
        /// 400×200 image and size 96, k = 0.24, giving 96×48 drawn at (0, 24). Math.Max keeps each
        /// side at least 1 pixel.
        /// </summary>
        private static Bitmap Fit(Image src, int size)
        {
            var bmp = new Bitmap(size, size);
            using (var g = Graphics.FromImage(bmp))
            {
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                double k = Math.Min(size / (double)src.Width, size / (double)src.Height);
                int w = Math.Max(1, (int)(src.Width * k)), h = Math.Max(1, (int)(src.Height * k));
                g.DrawImage(src, (size - w) / 2, (size - h) / 2, w, h);
            }
            return bmp;
        }

        // ---------------------------------------------------------------
        // 편집해서 바로 반영, 손상 복구, 분할 파일 합치기, 압축 성능 측정
        // ---------------------------------------------------------------

        // 고칠 수 있는 압축 파일을 직접 열었을 때만 편집을 감시한다.
        private void WatchForEdits(ArchiveEntry e, string tmpRoot, string file)
        {
            // The watch records the entry's archive path, the temporary root it was extracted
            // under, the file and the archive file, which ApplyEdit needs later.
            if (!Updatable) return;
            watches.Add(new EditWatch(this, e.Path, tmpRoot, file, workPath));
        }

        // 열어 본 파일을 감시하다가 바뀌면 압축 파일에 넣을지 물어본다.
        private class EditWatch : IDisposable
        {
            /// <summary>
            /// Watcher events arrive off the UI thread and are marshalled to restart an 800 ms
            /// debounce timer, so a burst of writes leads to one Check. asking blocks re-entry
            /// while its dialogs are open.
            /// </summary>
            private readonly MainForm form;
            private readonly string entryPath, tmpRoot, file, archive;
            private readonly FileSystemWatcher w;
            private readonly System.Windows.Forms.Timer debounce;
            private DateTime seen, archiveTime;
            private bool asking;
            public EditWatch(MainForm form, string entryPath, string tmpRoot, string file, string archive)
            {
                this.form = form;
                this.entryPath = entryPath;
                this.tmpRoot = tmpRoot;
                this.file = file;
                this.archive = archive;
                // Baseline write times: seen detects a new save of the file, and archiveTime
                // detects a change to the archive made elsewhere.
                seen = File.GetLastWriteTimeUtc(file);
                archiveTime = File.GetLastWriteTimeUtc(archive);
                debounce = new System.Windows.Forms.Timer { Interval = 800 };
                debounce.Tick += (s, e) => { debounce.Stop(); Check(); };
                // Watches the single file by name in its own folder, for writes, size changes and
                // name changes.
                w = new FileSystemWatcher(Path.GetDirectoryName(file), Path.GetFileName(file))
                {
                    NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.FileName | NotifyFilters.Size,
                    EnableRaisingEvents = true
                };
                FileSystemEventHandler h = (s, e) =>
                {
                    // BeginInvoke can fail once the form is closed; the event is then dropped.
                    try { form.BeginInvoke(new Action(() => { debounce.Stop(); debounce.Start(); })); }
                    catch { }
                };
                w.Changed += h;
                w.Created += h;
                // RenamedEventArgs derives from FileSystemEventArgs, so a rename onto the watched
                // name feeds the same handler.
                w.Renamed += (s, e) => h(s, e);
            }
            private void Check()
            {
                // No prompt while a question is already open or after the file has disappeared.
                if (asking || !File.Exists(file)) return;
                DateTime t = File.GetLastWriteTimeUtc(file);
                // Only a new write time counts. seen is updated before asking, so answering No
                // does not bring the question back for the same save.
                if (t == seen) return;
                seen = t;
                asking = true;
                try
                {
                    string name = Path.GetFileName(file);
                    if (MessageBox.Show(form, "'" + name + "' 파일이 수정되었습니다.\n압축 파일에 반영할까요?",
                            "WelleZo", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                        return;
                    // A change in the archive's write time since the last known value means it was
                    // modified elsewhere, and a second confirmation is needed.
                    if (File.GetLastWriteTimeUtc(archive) != archiveTime
                        && MessageBox.Show(form, "압축 파일이 그 사이 다른 곳에서 바뀌었습니다.\n그래도 이 파일을 반영할까요?",
                               "WelleZo", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
                    form.ApplyEdit(entryPath, tmpRoot);
                    // Reset after our own update, so the next edit is not mistaken for an outside
                    // change.
                    archiveTime = File.GetLastWriteTimeUtc(archive);
                }
                finally { asking = false; }
            }
            /// <summary>
            /// Stops watching and releases the debounce timer; OnArchiveChanged calls this for each
            /// watch.
            /// </summary>
            public void Dispose()
            {
                w.Dispose();
                debounce.Dispose();
            }
        }

        private void ApplyEdit(string entryPath, string tmpRoot)
        {
            // 작업 폴더가 tmpRoot 이므로 entryPath 는 상대 경로로 들어간다.
            var ctx = ProgressForm.Run(this, "압축 파일에 반영", c =>
            {
                // "u" updates the one entry from a list file, with tmpRoot as the working folder,
                // so the entry keeps its path in the archive. PasswordArgs keeps the archive's
                // encryption settings.
                var args = new List<string> { "u", workPath, "@" + SevenZip.WriteListFile(new[] { entryPath }),
                                              "-bsp1", "-bso0", "-sccUTF-8", "-scsUTF-8", "-y" };
                args.AddRange(PasswordArgs());
                var r = SevenZip.Run(args, tmpRoot, c.Progress, c.IsCancelled);
                if (!r.Ok && !r.Cancelled) c.Errors.Add(r.ErrorText);
            });
            // After the update, caches are dropped and the listing is reloaded, whatever the
            // outcome of the job.
            Ops.ShowErrors(this, ctx, "반영");
            if (ctx.Errors.Count == 0 && !ctx.Cancelled)
                stLeft.Text = "반영했습니다: " + Path.GetFileName(entryPath);
            previewDir = thumbDir = null;
            Reload();
        }

        private void RepairArchive()
        {
            // Repairs the open archive, or asks for a file when none is open. The known password
            // is passed only when the file being repaired is the open one.
            string src = archivePath;
            if (src == null)
            {
                using (var d = new OpenFileDialog { Title = "복구할 압축 파일 선택",
                    Filter = "압축 파일|*.zip;*.7z;*.rar;*.tar;*.gz;*.egg;*.alz|모든 파일|*.*" })
                    if (d.ShowDialog(this) != DialogResult.OK) return;
                    else src = d.FileName;
            }
            RepairFile(this, src, info != null && src == archivePath ? info.Password : null);
        }

        /// <summary>
        /// Builds a new archive next to the source from whatever can still be extracted; the source
        /// is left untouched. "data.rar" becomes "data_복구.zip" (".7z" sources stay 7z), and
        /// UniquePath avoids overwriting an existing file. Phase 1 extracts, phase 2 repacks
        /// without a password.
        /// </summary>
        public static void RepairFile(IWin32Window owner, string src, string knownPassword)
        {
            string ext = Path.GetExtension(src).ToLowerInvariant();
            string outPath = Util.UniquePath(Path.Combine(Path.GetDirectoryName(src),
                Util.ArchiveBaseName(src) + "_복구" + (ext == ".7z" ? ".7z" : ".zip")));
            int recovered = 0, damaged = 0, total = 0;
            var ctx = ProgressForm.Run(owner, "압축 파일 복구", c =>
            {
                c.SetPhase(0, 2);
                c.Status("읽을 수 있는 파일 찾는 중: " + Path.GetFileName(src));
                // 암호화된 압축 파일은 암호 없이 목록조차 못 뽑는다. 묻는다.
                string err;
                // The listing step gives the file count and the password. If it fails, extraction
                // is still attempted, with no count and whatever password is known.
                var info = Ops.OpenArchive(src, knownPassword, w => c.AskPassword(src, w), c.IsCancelled, out err);
                string dp = info?.Password;
                if (info != null)
                {
                    total = info.FileCount;
                    Ops.ResolveDataPassword(info, w => c.AskPassword(src, w), c.IsCancelled);
                    dp = info.Password;
                }
                string tmp = Util.NewTempDir();
                // Extracts every entry, passing null as the entry list. Errors are not treated as
                // fatal here, because damaged entries are filtered out afterwards.
                var r = SevenZip.Extract(src, tmp, dp, null, "overwrite", c.Progress, c.IsCancelled);
                // 7-Zip 이 표준 오류에 ERROR 로 적은 항목은 손상된 것으로 보고 뺀다.
                // 나머지 풀린 파일(살릴 수 있는 항목)은 tmp 에 남는다.
                if (r.Cancelled) return;
                // In each stderr line containing "ERROR", the text after the last " : " is taken
                // as a relative path. A line such as "ERROR: Data Error : docs\a.txt" removes
                // tmp\docs\a.txt and counts it as damaged.
                foreach (string line in r.StdErr.Split('\n'))
                {
                    int k = line.LastIndexOf(" : ");
                    if (k < 0) continue;
                    if (line.IndexOf("ERROR", StringComparison.OrdinalIgnoreCase) < 0) continue;
                    string rel = line.Substring(k + 3).Trim();
                    string bad = Path.Combine(tmp, rel);
                    if (File.Exists(bad))
                    {
                        try { File.Delete(bad); damaged++; } catch { }
                    }
                }
                // Whatever files remain in the temporary tree count as recovered; none means
                // nothing can be rebuilt.
                recovered = Directory.GetFiles(tmp, "*", SearchOption.AllDirectories).Length;
                if (recovered == 0)
                {
                    c.Errors.Add("복구할 수 있는 파일이 없습니다.\n" + r.ErrorText);
                    return;
                }
                c.SetPhase(1, 2);
                c.Status("새 압축 파일 만드는 중: " + Path.GetFileName(outPath));
                // 암호 없이 새로 묶는다.
                var args = new List<string> { "a", ext == ".7z" ? "-t7z" : "-tzip", outPath, "*", "-r",
                                              "-bsp1", "-bso0", "-sccUTF-8", "-y" };
                // Packs the remaining tree recursively from inside the temporary folder, so the
                // original relative paths are kept.
                var r2 = SevenZip.Run(args, tmp, c.Progress, c.IsCancelled);
                if (!r2.Ok && !r2.Cancelled) c.Errors.Add(r2.ErrorText);
                try { Directory.Delete(tmp, true); } catch { }
            });
            // A cancel ends the repair with no message.
            if (ctx.Cancelled) return;
            Ops.ShowErrors(owner, ctx, "복구");
            // The summary is shown only when the job had no errors and the output file exists; the
            // folder then opens with the new archive selected.
            if (ctx.Errors.Count == 0 && File.Exists(outPath))
            {
                string msg = "복구한 내용을 새 압축 파일로 만들었습니다.\n" + outPath
                             + "\n\n살린 파일: " + recovered + "개"
                             + (total > 0 ? " / 전체 " + total + "개" : "")
                             + (damaged > 0 ? "\n손상되어 뺀 파일: " + damaged + "개" : "")
                             + "\n\n원본 압축 파일은 그대로 두었습니다.";
                MessageBox.Show(owner, msg, "복구 결과 - WelleZo", MessageBoxButtons.OK, MessageBoxIcon.Information);
                Util.OpenFolder(Path.GetDirectoryName(outPath), outPath);
            }
        }

        // .001 .002 ... 조각을 순서대로 이어 붙여 원래 파일(보통 분할된 압축 파일)로 만든다.
        private void MergeSplits()
        {
            // The pieces come from Util.ArchiveVolumes for the first file picked, and at least two
            // are needed. The save dialog suggests the name without its last extension, so
            // "movie.mkv.001" suggests "movie.mkv".
            using (var d = new OpenFileDialog { Title = "분할 파일의 첫 조각 선택 (.001)",
                Filter = "분할 파일 (*.001)|*.001|모든 파일|*.*" })
                if (d.ShowDialog(this) != DialogResult.OK) return;
                else
                {
                    var parts = Util.ArchiveVolumes(d.FileName);
                    if (parts.Count < 2)
                    {
                        Util.Error(this, "이어지는 조각(.002, .003 ...)을 찾지 못했습니다.\n모든 조각을 같은 폴더에 두세요.");
                        return;
                    }
                    string target;
                    using (var s = new SaveFileDialog
                    {
                        Title = "합친 파일 저장",
                        FileName = Path.GetFileNameWithoutExtension(d.FileName),
                        InitialDirectory = Path.GetDirectoryName(d.FileName)
                    })
                    {
                        if (s.ShowDialog(this) != DialogResult.OK) return;
                        target = s.FileName;
                    }
                    // total is the combined size of all pieces and drives the percentage; done
                    // counts bytes written so far.
                    long total = parts.Sum(p => new FileInfo(p).Length), done = 0;
                    var ctx = ProgressForm.Run(this, "분할 파일 합치기", c =>
                    {
                        c.Status(parts.Count + "개 조각 합치는 중");
                        // The pieces are copied in list order through a 1 MB buffer into a single
                        // output file.
                        var buf = new byte[1024 * 1024];
                        using (var o = new FileStream(target, FileMode.Create))
                        {
                            foreach (string p in parts)
                            {
                                using (var fsIn = new FileStream(p, FileMode.Open, FileAccess.Read))
                                {
                                    int n;
                                    while ((n = fsIn.Read(buf, 0, buf.Length)) > 0)
                                    {
                                        // Returning on cancel leaves the using blocks, which
                                        // closes the output, so it can be deleted below.
                                        if (c.Cancelled) return;
                                        o.Write(buf, 0, n);
                                        done += n;
                                        // Progress is a whole percentage: 150 MB written of 300 MB
                                        // reports 50. Math.Max avoids dividing by zero when the
                                        // pieces are empty.
                                        c.Report((int)(done * 100 / Math.Max(1, total)), Path.GetFileName(p));
                                    }
                                }
                            }
                        }
                    });
                    // A cancelled merge deletes the partial output.
                    if (ctx.Cancelled) { try { File.Delete(target); } catch { } return; }
                    Ops.ShowErrors(this, ctx, "합치기");
                    // A merged archive prompts to open it; answering No does nothing more. A
                    // non-archive result opens its folder instead.
                    if (ctx.Errors.Count == 0)
                    {
                        // 압축 파일로 보이면 바로 열지 묻고, 아니면 파일이 있는 폴더를 연다.
                        if (Util.IsArchive(target)
                            && MessageBox.Show(this, parts.Count + "개 조각을 합쳤습니다.\n" + target + "\n\n합친 압축 파일을 열까요?",
                                   "WelleZo", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                            LoadArchive(target);
                        else if (!Util.IsArchive(target)) Util.OpenFolder(Path.GetDirectoryName(target), target);
                    }
                }
        }

        private void Benchmark()
        {
            // output stays null after a failure or cancel, and then only the error summary is
            // shown.
            string output = null;
            var ctx = ProgressForm.Run(this, "압축 성능 측정", c =>
            {
                c.Status("7-Zip 엔진으로 측정하는 중 (20초 정도 걸립니다)");
                // 7-Zip's benchmark reports no step progress here, so the bar is set once to 50
                // before it runs.
                c.Report(50, "LZMA 압축 · 풀기 속도 측정");
                // "b" runs the built-in benchmark with multithreading on, with no working folder
                // and no progress callback.
                var r = SevenZip.Run(new List<string> { "b", "-mmt=on", "-sccUTF-8" }, null, null, c.IsCancelled);
                if (r.Ok) output = r.StdOut;
                else if (!r.Cancelled) c.Errors.Add(r.ErrorText);
            });
            if (output == null) { Ops.ShowErrors(this, ctx, "측정"); return; }
            using (var f = new DialogBase("압축 성능 측정 결과 - WelleZo", 720, 460))
            {
                f.FormBorderStyle = FormBorderStyle.Sizable;
                var head = new Label
                {
                    Dock = DockStyle.Top, Height = 40, Padding = new Padding(8, 8, 8, 0),
                    Font = Util.UiFontBold(10f),
                    Text = "이 PC 의 압축 성능 (MIPS 가 높을수록 빠름) · CPU " + Environment.ProcessorCount + "개 스레드"
                };
                var tb = new TextBox
                {
                    Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both,
                    WordWrap = false, Font = new Font("Consolas", 9f), Text = output.Trim().Replace("\n", "\r\n")
                };
                // The text box is added before the Top label, so docking puts the heading above
                // and the text fills the rest.
                f.Controls.Add(tb);
                f.Controls.Add(head);
                f.ShowDialog(this);
            }
        }
    }
}

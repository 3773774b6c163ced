/*
 * Runs a long job on a background STA thread behind a modal progress window. ProgressForm.Run
 * creates the form together with a JobContext. OnShown starts a stopwatch, a 150 ms timer and the
 * worker thread; the worker closes the form through BeginInvoke when the job returns. Report only
 * stores values, which the timer later paints. Status text, password prompts and other dialogs are
 * marshaled to the UI thread. Cancelling sets a volatile flag that the job reads through Cancelled
 * or IsCancelled. Taskbar mirrors the progress through the shell's ITaskbarList3 COM interface.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace WelleZo
{
    /// <summary>
    /// 작업 진행 정보를 묶어서 워커 스레드 → UI 스레드로 넘기는 컨텍스트.
    /// </summary>
    public class JobContext
    {
        internal ProgressForm Form;
        public volatile bool Cancelled;

        // 여러 단계로 된 작업은 단계별로 한 번씩 부른다.
        // 진행률 막대는 단계 수로 나눠 전체 흐름을 따라간다.
        private int phaseIndex, phaseCount = 1;
        /// <summary>
        /// A count below 1 is clamped to 1, so Report never divides by zero.
        /// </summary>
        public void SetPhase(int index, int count) { phaseIndex = index; phaseCount = Math.Max(1, count); }

        public void Status(string text) { Form.SetStatus(text); }
        public void Report(int pct, string file)
        {
            // Maps phase progress into that phase's slice of the whole. Example: SetPhase(1,3)
            // then Report(50) gives (1+0.5)/3*100 = 50. pct is clamped to 0–100 first, so a report
            // cannot leave its phase's slice.
            double overall = (phaseIndex + Math.Max(0, Math.Min(100, pct)) / 100.0) / phaseCount * 100.0;
            Form.SetProgress(overall, file);
        }
        /// <summary>
        /// Exposes Report as a plain callback for code that takes delegates; IsCancelled below does
        /// the same for the flag.
        /// </summary>
        public Action<int, string> Progress { get { return Report; } }

        public Func<bool> IsCancelled { get { return () => Cancelled; } }

        public string AskPassword(string archive, bool wrong)
        {
            string result = null;
            // Invoke blocks the worker until the dialog closes, so result is final on return. Null
            // means the user cancelled.
            Form.Invoke((Action)delegate
            {
                using (var dlg = new PasswordForm(archive, wrong))
                {
                    if (dlg.ShowDialog(Form) == DialogResult.OK) result = dlg.Password;
                }
            });
            return result;
        }

        /// <summary>UI 스레드에서 어떤 다이얼로그든 보여준다 (SFX 옵션 등).</summary>
        public T Ui<T>(Func<IWin32Window, T> fn)
        {
            T r = default(T);
            // Invoke waits for fn on the UI thread and passes the progress window as owner. An
            // exception thrown in fn surfaces from Invoke on the worker.
            Form.Invoke((Action)delegate { r = fn(Form); });
            return r;
        }

        /// <summary>
        /// Errors and Done are filled by the job and read by Run's caller after the window closes.
        /// Run also appends the job's exception message to Errors.
        /// </summary>
        public readonly System.Collections.Generic.List<string> Errors = new System.Collections.Generic.List<string>();
        public readonly System.Collections.Generic.List<string> Done = new System.Collections.Generic.List<string>();
    }

    /// <summary>
    /// 압축/해제/검사 작업 진행 창. 작업은 워커 스레드에서 돌고, 이 창은 진행만 보여준다.
    /// </summary>
    public class ProgressForm : Form
    {
        private readonly Label lblTitle, lblFile, lblPct, lblTime;
        private readonly ProgressBar bar;
        private readonly Button btnCancel;
        private readonly JobContext ctx;
        private readonly Action<JobContext> job;
        /// <summary>
        /// Written by the worker in SetProgress and painted by the timer tick, so the screen
        /// refreshes at most every 150 ms however often the job reports.
        /// </summary>
        private double lastPct;
        private string lastFile;
        private readonly System.Windows.Forms.Timer timer;
        private Exception jobException;

        /// <summary>
        /// Blocks until the job finishes and the form closes, then returns the context for its
        /// Errors and Done lists.
        /// </summary>
        public static JobContext Run(IWin32Window owner, string title, Action<JobContext> job)
        {
            using (var f = new ProgressForm(title, job))
            {
                if (owner == null)
                {
                    f.ShowInTaskbar = true;             // 뒤에 창이 없으면 사라져서 멈춘 것처럼 보인다
                    f.StartPosition = FormStartPosition.CenterScreen;
                    f.TopMost = true;
                }
                f.ShowDialog(owner);
                if (f.jobException != null) f.ctx.Errors.Add(f.jobException.Message);
                return f.ctx;
            }
        }

        private readonly Stopwatch sw = new Stopwatch();

        private ProgressForm(string title, Action<JobContext> job)
        {
            this.job = job;
            ctx = new JobContext { Form = this };

            AutoScaleDimensions = new SizeF(96, 96);
            AutoScaleMode = AutoScaleMode.Dpi;
            Text = title + " - WelleZo";
            Icon = Util.AppIcon;
            Font = Util.UiFont(9.0f);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = true;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(500, 190);
            BackColor = Color.White;

            lblTitle = new Label { Text = title, Font = Util.UiFontBold(11), AutoEllipsis = true, Location = new Point(20, 16), Size = new Size(460, 26) };
            lblFile = new Label { Text = "준비 중...", AutoEllipsis = true, ForeColor = Color.DimGray, Location = new Point(20, 46), Size = new Size(460, 20) };
            bar = new ProgressBar { Location = new Point(20, 74), Size = new Size(460, 22), Maximum = 1000, Style = ProgressBarStyle.Continuous };
            lblPct = new Label { Text = "0%", Location = new Point(20, 104), Size = new Size(120, 20) };
            lblTime = new Label { Text = "", TextAlign = ContentAlignment.TopRight, ForeColor = Color.DimGray, Location = new Point(150, 104), Size = new Size(330, 20) };
            btnCancel = new Button { Text = "취소", Location = new Point(390, 142), Size = new Size(90, 30) };
            btnCancel.Click += delegate { ctx.Cancelled = true; btnCancel.Enabled = false; btnCancel.Text = "취소 중..."; };
            Controls.AddRange(new Control[] { lblTitle, lblFile, bar, lblPct, lblTime, btnCancel });

            timer = new System.Windows.Forms.Timer { Interval = 150 };
            timer.Tick += delegate { UpdateUi(); };
        }

        /// <summary>
        /// Starting the worker here, after the window is shown, means the handle already exists
        /// when the worker later calls BeginInvoke.
        /// </summary>
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            sw.Start();
            timer.Start();

            var thread = new Thread(delegate()
            {
                try { job(ctx); }
                catch (Exception ex) { jobException = ex; }
                // Stopping the timer before Close lets OnFormClosing accept the close. A
                // BeginInvoke failure, which can happen if the handle is gone, is ignored.
                try { BeginInvoke((Action)delegate { timer.Stop(); Taskbar.Clear(Handle); Close(); }); }
                catch { }
            });
            thread.IsBackground = true;
            // Gives the job a single-threaded apartment, as Windows Forms and many COM components
            // require.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // While the timer runs, a user close (X or Alt+F4) turns into a cancel request and the
            // window stays open. The worker's own Close passes because the timer was stopped
            // first.
            if (e.CloseReason == CloseReason.UserClosing && timer.Enabled)
            {
                ctx.Cancelled = true;
                e.Cancel = true;
            }
            base.OnFormClosing(e);
        }

        internal void SetStatus(string text)
        {
            // BeginInvoke does not wait, so status updates do not stall the worker.
            try { BeginInvoke((Action)delegate { lblTitle.Text = text; }); } catch { }
        }

        internal void SetProgress(double pct, string file)
        {
            lastPct = pct;
            if (file != null) lastFile = file;
        }

        private void UpdateUi()
        {
            // The bar's maximum is 1000, so one step is a tenth of a percent: 42.37% becomes 423.
            bar.Value = (int)Math.Max(0, Math.Min(1000, lastPct * 10));
            lblPct.Text = lastPct.ToString("0.0") + "%";
            if (lastFile != null) lblFile.Text = lastFile;

            TimeSpan elapsed = sw.Elapsed;
            string timeText = "경과 " + Fmt(elapsed);
            // Estimates only between 1% and 100%, where dividing by lastPct gives stable numbers.
            if (lastPct > 1.0 && lastPct < 100.0)
            {
                // Extrapolates at the rate so far. Example: 30 s elapsed at 25% gives 30*75/25 =
                // 90 s remaining.
                TimeSpan remain = TimeSpan.FromSeconds(elapsed.TotalSeconds * (100.0 - lastPct) / lastPct);
                timeText += "   ·   남은 시간 " + Fmt(remain);
            }
            lblTime.Text = timeText;
            Taskbar.Set(Handle, (ulong)(lastPct * 10), 1000);
        }

        private static string Fmt(TimeSpan t)
        {
            // 75 s shows "01:15"; 3725 s shows "1:02:05".
            return t.TotalHours >= 1 ? t.ToString(@"h\:mm\:ss") : t.ToString(@"mm\:ss");
        }
    }

    // 작업 표시줄 진행 막대 — 창이 작업 표시줄에 걸려 있으면 진행 상황을 보여준다.
    internal static partial class Taskbar
    {
        /// <summary>
        /// The COM object is created once and cached. failed stops further attempts after one
        /// failure, so Set and Clear then return at once.
        /// </summary>
        private static ITaskbarList3 inst;
        private static bool failed;

        private static ITaskbarList3 Get()
        {
            if (inst == null && !failed)
            {
                try
                {
                    inst = (ITaskbarList3)new TaskbarInstance();
                    inst.HrInit();
                }
                catch { failed = true; }
            }
            return inst;
        }

        public static void Set(IntPtr h, ulong done, ulong total)
        {
            var x = Get();
            if (x == null) return;
            // Sets the progress state before the value on every tick. COM errors are ignored so
            // the progress window keeps working.
            try { x.SetProgressState(h, 0x2); x.SetProgressValue(h, done, total); } catch { }
        }

        public static void Clear(IntPtr h)
        {
            var x = Get();
            if (x == null) return;
            try { x.SetProgressState(h, 0x0); } catch { }
        }

        /// <summary>
        /// COM calls go through vtable slots in declaration order, so these members must stay in
        /// this order. Members after SetProgressState are not declared, which works because no
        /// later slot is called.
        /// </summary>
        [ComImport, Guid("ea1afb91-9e28-4b86-90e9-9e9f8a5eefaf"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface ITaskbarList3
        {
            void HrInit();
            void AddTab(IntPtr h);
            void DeleteTab(IntPtr h);
            void ActivateTab(IntPtr h);
            void SetActiveAlt(IntPtr h);
            void MarkFullscreenWindow(IntPtr h, [MarshalAs(UnmanagedType.Bool)] bool f);
            void SetProgressValue(IntPtr h, ulong done, ulong total);
            void SetProgressState(IntPtr h, int flags);
        }
    }
}

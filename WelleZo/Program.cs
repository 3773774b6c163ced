/*
 * Dispatches command-line verbs for the application. No arguments opens the main window; a leading
 * slash argument selects the verb, and the remaining non-slash arguments are paths. The register
 * and unregister verbs run before any path handling. Other verbs except open first go through
 * Aggregate, where a named mutex and a named pipe per verb and session let one process collect the
 * paths that sibling processes started for the same shell command send to it. Paths are then kept
 * only if they exist, made absolute and de-duplicated case-insensitively before dispatch. Temp
 * cleanup runs in a finally around everything.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace WelleZo
{
    internal static class Program
    {
        [STAThread]
        static int Main(string[] argv)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Catches exceptions thrown on the UI thread's message loop and shows them in a
            // message instead of ending the process.
            Application.ThreadException += delegate(object s, ThreadExceptionEventArgs e)
            {
                Util.Error(null, "예기치 않은 오류가 발생했습니다.\n\n" + e.Exception.Message);
            };
            // Util.CleanupTemp runs whether Run returns normally or throws.
            try { return Run(argv); }
            finally { Util.CleanupTemp(); }
        }

        private static int Run(string[] argv)
        {
            if (argv.Length == 0)
            {
                Application.Run(new MainForm(null));
                return 0;
            }

            // Example: "x.zip" gives verb "/open" with ["x.zip"]. "/X-Here a.zip /q b.zip" gives
            // "/x-here" with ["a.zip","b.zip"]; the later slash arguments are dropped.
            string verb = argv[0].StartsWith("/") ? argv[0].ToLowerInvariant() : "/open";
            var files = argv.Skip(argv[0].StartsWith("/") ? 1 : 0).Where(a => !a.StartsWith("/")).ToList();

            switch (verb)
            {
                case "/register":
                    try
                    {
                        // With no extra words both parts are registered; "menu" or "assoc" selects
                        // one part. These words are not path-filtered at this point, so they are
                        // still present.
                        bool both = files.Count == 0;
                        ShellIntegration.Register(both || files.Contains("menu"), both || files.Contains("assoc"));
                        return 0;
                    }
                    catch (Exception ex)
                    {
                        Console.Error.WriteLine(ex.Message);
                        return 1;
                    }
                case "/unregister":
                    ShellIntegration.Unregister();
                    return 0;
            }

            // 한 번의 호출이 여러 파일로 확장돼도(한글 메뉴 항목) 창은 하나만 뜨게 한다.
            if (verb != "/open")
            {
                files = Aggregate(verb, files);
                // Another process for this verb has taken these paths, so this one exits with
                // success.
                if (files == null) return 0;                    // 다른 인스턴스가 받았음
            }
            // Nonexistent paths drop out here. For "/open" an empty list still opens the main
            // window; other verbs end with exit code 1.
            files = files.Where(f => File.Exists(f) || Directory.Exists(f)).Select(Path.GetFullPath).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if (files.Count == 0 && verb != "/open") return 1;

            switch (verb)
            {
                case "/open":
                    // A folder or a non-archive first path sends all paths to the compress dialog.
                    // An archive opens in MainForm, which receives only the first path.
                    if (files.Count > 0 && (Directory.Exists(files[0]) || !Util.IsArchive(files[0])))
                    {
                        RunCompressDialog(files, null);
                        break;
                    }
                    Application.Run(new MainForm(files.Count > 0 ? files[0] : null));
                    break;
                case "/x-smart":
                    Ops.Extract(null, Archives(files), new ExtractOptions { Mode = ExtractMode.Smart });
                    break;
                case "/x-here":
                    Ops.Extract(null, Archives(files), new ExtractOptions { Mode = ExtractMode.Here });
                    break;
                case "/x-folder":
                    Ops.Extract(null, Archives(files), new ExtractOptions { Mode = ExtractMode.ToFolder });
                    break;
                // The same filtered archive list feeds both the dialog and the extraction.
                case "/x-dialog": { var arc = Archives(files); using (var f = new ExtractForm(arc, false) { StartPosition = FormStartPosition.CenterScreen, ShowInTaskbar = true }) if (f.ShowDialog() == DialogResult.OK) Ops.Extract(null, arc, f.Options); break; }
                case "/c-dialog": RunCompressDialog(files, null); break;
                case "/c-zip": case "/c-7z":
                    string fmt = verb == "/c-zip" ? "zip" : "7z";
                    // Zip uses a fixed level 5 while 7z uses the saved default level. The output
                    // name comes from Ops.DefaultOutputFor and is made unique by Util.UniquePath.
                    var op = new CompressOptions { Inputs = files, Format = fmt, Level = fmt == "zip" ? 5 : Settings.DefaultLevel, Output = Util.UniquePath(Ops.DefaultOutputFor(files, fmt)), OpenFolder = false };
                    Ops.Compress(null, op);
                    break;
                case "/test": Ops.Test(null, Archives(files)); break;
                case "/repair": foreach (var a in Archives(files)) MainForm.RepairFile(null, a, null); break;
                case "/hash": Application.Run(new HashForm(files)); break;
                case "/convert":
                    foreach (var a in Archives(files))
                    {
                        using (var f = new CompressForm(new List<string> { a }, "7z") { StartPosition = FormStartPosition.CenterScreen, ShowInTaskbar = true, Text = "형식 변환 - WelleZo" })
                        {
                            // Cancelling the dialog for one archive ends the loop, so the
                            // remaining archives are not converted.
                            if (f.ShowDialog() != DialogResult.OK) break;
                            Ops.Convert(null, a, f.Options);
                        }
                    }
                    break;
                default:
                    Util.Error(null, "알 수 없는 명령: " + verb);
                    return 1;
            }
            return 0;
        }

        /// <summary>
        /// Keeps only existing files, so folders passed to archive verbs are ignored.
        /// </summary>
        private static List<string> Archives(List<string> files)
        {
            return files.Where(File.Exists).ToList();
        }

        private static void RunCompressDialog(List<string> files, string fmt)
        {
            using (var f = new CompressForm(files, fmt) { StartPosition = FormStartPosition.CenterScreen, ShowInTaskbar = true })
                if (f.ShowDialog() == DialogResult.OK) Ops.Compress(null, f.Options);
        }

        /// <summary>
        /// 한 버튼이 여러 항목(한글 메뉴의 여러 줄)으로 확장되면 항목마다 프로세스가 따로 뜬다.
        /// 이미 돌고 있는 인스턴스가 있으면 인자를 넘기고 종료하고, 없으면 잠깐 동안 추가 인자를
        /// 모아서 한 번에 처리한다.
        /// </summary>
        private static List<string> Aggregate(string verb, List<string> files)
        {
            // Example: "/x-here" in session 1 gives "WelleZo_x-here_1". The mutex uses the same
            // name under Local\, so only processes with the same verb in the same session find
            // each other.
            string pipe = "WelleZo_" + verb.Trim('/') + "_" + Process.GetCurrentProcess().SessionId;
            using (var mutex = new Mutex(false, "Local\\" + pipe))
            {
                for (int attempt = 0; attempt < 4; attempt++)
                {
                    bool owner;
                    // WaitOne(0) does not block; true makes this process the collector. An
                    // abandoned mutex still grants ownership, so a collector that died does not
                    // block later launches.
                    try { owner = mutex.WaitOne(0); }
                    catch (AbandonedMutexException) { owner = true; }

                    if (owner)
                    {
                        // The mutex stays held for the whole collection window, so processes
                        // arriving meanwhile take the sending branch.
                        try { return Collect(pipe, files); }
                        finally { mutex.ReleaseMutex(); }
                    }

                    // 다른 인스턴스가 모으는 쪽이다 — 인자를 넘기고 끝낸다.
                    try
                    {
                        using (var c = new NamedPipeClientStream(".", pipe, PipeDirection.Out))
                        {
                            // If the connect fails within 1.5 s, for example because the collector
                            // just stopped listening, the catch sleeps 100 ms and the loop tries
                            // again, for four attempts in total.
                            c.Connect(1500);
                            // Paths are joined by newlines in UTF-8, matching the split in
                            // Collect.
                            byte[] bytes = Encoding.UTF8.GetBytes(string.Join("\n", files));
                            c.Write(bytes, 0, bytes.Length);
                            c.Flush();
                        }
                        return null;
                    }
                    catch { Thread.Sleep(100); }
                }
            }
            // After four failed attempts this process handles its own paths by itself.
            return files;
        }

        /// <summary>
        /// Opens a fresh pipe server for each client and reads that client's whole list until the
        /// client closes. The loop stops when no client connects within the current wait. Example:
        /// with a 700 ms first wait and 400 ms later waits, senders arriving 200 ms apart keep
        /// collection open until 400 ms after the last one.
        /// </summary>
        private static List<string> Collect(string name, List<string> files)
        {
            var all = new List<string>(files);
            int wait = 700;                                    // 첫 묶음을 기다리는 시간
            while (true)
            {
                using (var server = new NamedPipeServerStream(name, PipeDirection.In, -1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous))
                {
                    var ar = server.BeginWaitForConnection(null, null);
                    if (!ar.AsyncWaitHandle.WaitOne(wait)) break;
                    try
                    {
                        server.EndWaitForConnection(ar);
                        using (var r = new StreamReader(server, Encoding.UTF8))
                            all.AddRange(r.ReadToEnd().Split('\n').Where(s => s.Length > 0));
                    }
                    catch { }
                }
                // Each connection that arrives, even a failed one, shortens later waits to 400 ms.
                wait = 400;                                    // 이어지는 묶음은 짧게 기다림
            }
            return all;
        }
    }
}

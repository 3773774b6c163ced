/*
 * Drives archive jobs (extract, compress, test, convert) by running SevenZip calls inside
 * ProgressForm.Run and recording outcomes in the JobContext's Done and Errors lists. Reading an
 * archive takes three steps in order: compressed tars are first unwrapped to a temporary .tar,
 * then OpenArchive lists it (trying stored and then asked passwords if the headers are encrypted),
 * and ResolveDataPassword confirms a data password before extraction or testing. CompressOne turns
 * CompressOptions into 7-Zip command-line switches per format, doing tgz/txz/tbz2 in two passes
 * through a temporary tar. Progress is split with SetPhase, and two-pass items take two slots.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace WelleZo
{
    /// <summary>압축 풀기 / 압축하기 작업 실행부.</summary>
    static class Ops
    {
        // ---------- 열기 (목록 + 암호) ----------
        public static ArchiveInfo OpenArchive(string path, string knownPw, Func<bool, string> ask, Func<bool> cancelled,
                                              out string error)
        {
            // Every null return below assigns error, so callers read it whenever the result is
            // null.
            error = null;
            // The first listing uses the known password, which may be null; on success
            // HeadersEncrypted stays as ParseList set it.
            var r = SevenZip.ListRaw(path, knownPw);
            if (r.Ok)
            {
                var info = SevenZip.ParseList(path, r.StdOut);
                info.Password = knownPw;
                return info;
            }
            // Failures not caused by a wrong password are final; only a wrong-password result goes
            // on to password trials.
            if (!r.WrongPassword)
            {
                error = r.ErrorText;
                return null;
            }

            // 저장된 후보를 먼저 시도한다.
            if (Settings.UsePasswordManager)
            {
                // The cancel check runs before each stored candidate. Listing only succeeds with a
                // password when the headers are encrypted, hence HeadersEncrypted = true. Failed
                // candidates of any kind are skipped.
                foreach (var pw in PasswordStore.Load())
                {
                    if (cancelled != null && cancelled()) { error = "취소됨"; return null; }
                    var r2 = SevenZip.ListRaw(path, pw);
                    if (r2.Ok)
                    {
                        var info2 = SevenZip.ParseList(path, r2.StdOut);
                        info2.Password = pw;
                        info2.HeadersEncrypted = true;
                        return info2;
                    }
                }
            }

            // wrong is false for the first prompt and true after each rejected entry. A null from
            // ask ends with the cancel message, and a non-password failure ends with its own
            // error. With ask null the loop is skipped and the fixed "password required" error is
            // returned.
            bool wrong = false;
            while (ask != null)
            {
                var pw = ask(wrong);
                if (pw == null) { error = "취소됨"; return null; }
                var r2 = SevenZip.ListRaw(path, pw);
                if (r2.Ok)
                {
                    var info = SevenZip.ParseList(path, r2.StdOut);
                    info.Password = pw;
                    info.HeadersEncrypted = true;
                    return info;
                }
                if (!r2.WrongPassword) { error = r2.ErrorText; return null; }
                wrong = true;
            }
            error = "비밀번호가 필요합니다.";
            return null;
        }

        // ---------- 데이터 암호 확정 ----------
        public static bool ResolveDataPassword(ArchiveInfo info, Func<bool, string> ask, Func<bool> cancelled)
        {
            // 검증용으로 가장 작은 암호화 항목 하나만 시험한다.
            var sample = info.Entries.Where(e => e.Encrypted && !e.IsDir)
                                     .OrderBy(e => e.Size).FirstOrDefault();
            // An archive with no encrypted file entries needs no data password. Otherwise only the
            // smallest encrypted file is tested, e.g. entries of 10 MB and 2 KB test just the 2 KB
            // one.
            if (sample == null) return true;
            // Passed as the include list so Test checks only that one entry.
            var include = new List<string>(new[] { sample.Path });

            // Candidates are the password found while opening, then stored ones. Distinct keeps
            // the first occurrence, so the opening password is not tested twice.
            var cands = new List<string>();
            if (!string.IsNullOrEmpty(info.Password)) cands.Add(info.Password);
            if (Settings.UsePasswordManager) cands.AddRange(PasswordStore.Load());

            foreach (var pw in cands.Distinct())
            {
                if (cancelled != null && cancelled()) return false;
                // Any non-OK result just moves on to the next candidate; only a pass fixes
                // info.Password.
                if (SevenZip.Test(info.FilePath, pw, include, null, cancelled).Ok)
                {
                    info.Password = pw;
                    return true;
                }
            }

            // Same prompt loop as in OpenArchive. A null answer returns false, which callers treat
            // as an unresolved password.
            bool wrong = false;
            while (ask != null)
            {
                var pw = ask(wrong);
                if (pw == null) return false;
                var t = SevenZip.Test(info.FilePath, pw, include, null, cancelled);
                if (t.Cancelled) return false;
                // 비밀번호 탓이 아닌 실패(손상 등)는 다시 묻지 않는다. 이어지는 작업이 그 오류를 알린다.
                if (t.Ok || !t.WrongPassword)
                {
                    info.Password = pw;
                    return true;
                }
                wrong = true;
            }
            return false;
        }

        // ---------- .tar.gz → .tar ----------
        public static string UnwrapCompressedTar(string path, JobContext ctx, out string error)
        {
            // Extracts the outer compression layer into a fresh temp dir, overwriting; progress
            // and cancellation come from ctx only when one is given.
            error = null;
            string tmp = Util.NewTempDir();
            var r = SevenZip.Extract(path, tmp, null, null, "overwrite", ctx == null ? null : ctx.Progress,
                                     ctx == null ? null : ctx.IsCancelled);
            // On failure the temp dir is removed and any deletion error is ignored.
            if (!r.Ok) { error = r.ErrorText; try { Directory.Delete(tmp, true); } catch { } return null; }
            var files = Directory.GetFiles(tmp);
            // The outer layer must yield exactly one file; zero or several files mean no tar data.
            // The caller deletes the returned file's parent folder (this temp dir) when done.
            if (files.Length != 1) { error = "tar 데이터를 찾을 수 없습니다."; try { Directory.Delete(tmp, true); } catch { } return null; }
            string tarPath = files[0];
            // An unpacked file without a .tar extension, e.g. "data", is renamed to "data.tar", so
            // the returned path always ends in .tar.
            if (!tarPath.EndsWith(".tar", StringComparison.OrdinalIgnoreCase))
            {
                string fixedPath = tarPath + ".tar";
                File.Move(tarPath, fixedPath);
                tarPath = fixedPath;
            }
            return tarPath;
        }

        // ============================================================
        //  압축 풀기
        // ============================================================
        public static JobContext Extract(IWin32Window owner, IList<string> archives, ExtractOptions opt)
        {
            // ProgressForm.Run runs ExtractJob with a JobContext and returns that context once the
            // job ends.
            var ctx = ProgressForm.Run(owner, "압축 풀기", delegate(JobContext c) { ExtractJob(c, archives, opt); });
            ShowErrors(owner, ctx, "압축 풀기");
            // TrimEnd makes a folder path like "C:\out\x\" yield parent "C:\out". The folder opens
            // with the first done item selected.
            if (ctx.Done.Count > 0 && opt.OpenFolder && !ctx.Cancelled)
            {
                string first = ctx.Done[0];
                string folder = Path.GetDirectoryName(first.TrimEnd('\\'));
                Util.OpenFolder(folder, first);
            }
            return ctx;
        }

        static void ExtractJob(JobContext ctx, IList<string> archives, ExtractOptions opt)
        {
            // Each archive takes one progress phase, or two on a 2n scale for a compressed tar.
            // E.g. with n=3 and i=1, a tar uses phases 2 and 3 of 6, and another archive uses
            // phase 1 of 3, the same starting fraction.
            int n = archives.Count;
            for (int i = 0; i < n && !ctx.Cancelled; i++)
            {
                string archive = archives[i];
                string name = Path.GetFileName(archive);
                ctx.Status((n > 1 ? "(" + (i + 1) + "/" + n + ") " : "") + "압축 푸는 중: " + name);
                // Prompts name the user's archive, not the temporary .tar.
                Func<bool, string> ask = delegate(bool w) { return ctx.AskPassword(archive, w); };
                // srcArchive is what 7-Zip reads; it differs from archive only after unwrapping.
                string srcArchive = archive;

                if (Util.IsCompressedTar(archive))
                {
                    ctx.SetPhase(i * 2, n * 2);
                    string err;
                    srcArchive = UnwrapCompressedTar(archive, ctx, out err);
                    if (srcArchive == null) { ctx.Errors.Add(name + ": " + err); continue; }
                    ctx.SetPhase(i * 2 + 1, n * 2);
                }
                else
                {
                    ctx.SetPhase(i, n);
                }

                string openErr;
                var info = OpenArchive(srcArchive, opt.Password, ask, ctx.IsCancelled, out openErr);
                if (info == null)
                {
                    // Cancellation, including OpenArchive's cancel message, is not reported as an
                    // error.
                    if (!ctx.Cancelled && openErr != "취소됨") ctx.Errors.Add(name + ": " + openErr);
                    continue;
                }
                // Password resolution must succeed before anything is extracted.
                if (!ResolveDataPassword(info, ask, ctx.IsCancelled))
                {
                    if (!ctx.Cancelled) ctx.Errors.Add(name + ": 비밀번호를 확인하지 못했습니다.");
                    continue;
                }

                // ---------- 목적지 결정 ----------
                string baseDir = (opt.Mode == ExtractMode.Custom && !string.IsNullOrEmpty(opt.Dest))
                                   ? opt.Dest : Path.GetDirectoryName(archive);
                // Custom mode with a non-empty Dest uses that folder; every other case uses the
                // original archive's folder.
                string baseName = Util.ArchiveBaseName(archive);
                var tops = info.TopLevelNames();
                // Auto maps to "auto", Here to "never", ToFolder to "always", and Custom to
                // opt.CustomFolder. Any value other than "never" or "always" takes the auto
                // branches below.
                string mode = opt.Mode == ExtractMode.Auto ? "auto"
                                : opt.Mode == ExtractMode.Here ? "never"
                                : opt.Mode == ExtractMode.ToFolder ? "always"
                                : opt.CustomFolder;

                // stage is the folder 7-Zip extracts into; placeAt is the path recorded in Done
                // and later selected in the opened folder.
                string stage, placeAt;
                if (mode == "never")
                {
                    // Extracts straight into baseDir; with a single top-level item, placeAt points
                    // at that item.
                    stage = baseDir;
                    placeAt = tops.Count == 1 ? Path.Combine(baseDir, tops[0]) : baseDir;
                }
                else if (mode == "always")
                {
                    // The folder named after the archive is not made unique, so an existing one is
                    // reused.
                    stage = Path.Combine(baseDir, baseName);
                    placeAt = stage;
                }
                else if (tops.Count == 1 && !File.Exists(Path.Combine(baseDir, tops[0]))
                                         && !Directory.Exists(Path.Combine(baseDir, tops[0])))
                {
                    // Auto with a single top-level item that does not exist yet extracts in place.
                    // E.g. an archive holding only "docs/" with no baseDir\docs gives placeAt
                    // baseDir\docs.
                    stage = baseDir;
                    placeAt = Path.Combine(baseDir, tops[0]);
                }
                else
                {
                    // Otherwise a new, unique folder named after the archive holds everything.
                    stage = Util.UniquePath(Path.Combine(baseDir, baseName));
                    placeAt = stage;
                }
                // CreateDirectory does nothing when the folder already exists.
                Directory.CreateDirectory(stage);

                // ---------- 실제 추출 ----------
                var r = SevenZip.Extract(srcArchive, stage, info.Password, null, opt.Overwrite,
                                         ctx.Progress, ctx.IsCancelled);
                // A wrong-password failure here re-prompts with wrong=true. A null answer stops
                // retrying and leaves r failed. info.Password is updated so the password that
                // worked is the one remembered.
                while (!r.Ok && r.WrongPassword && !ctx.Cancelled)
                {
                    string pw = ctx.AskPassword(archive, true);
                    if (pw == null) break;
                    info.Password = pw;
                    r = SevenZip.Extract(srcArchive, stage, pw, null, opt.Overwrite, ctx.Progress, ctx.IsCancelled);
                }
                // The temp unwrap folder is removed before the cancel and error checks, so break
                // and continue do not skip this step.
                if (srcArchive != archive) try { Directory.Delete(Path.GetDirectoryName(srcArchive), true); } catch { }
                // Cancellation stops the whole batch, not just this archive.
                if (r.Cancelled || ctx.Cancelled) { ctx.Cancelled = true; break; }
                if (!r.Ok)
                {
                    ctx.Errors.Add(name + ":\n" + r.ErrorText);
                    continue;
                }

                // 단일 최상위 항목이 그대로 남았으면 합치기
                string inside = tops.Count == 1 && mode == "auto" && stage != baseDir
                                  ? Path.Combine(stage, tops[0]) : null;
                // Only in auto mode with a new wrapping folder S: if S holds just the single top
                // folder T, T's contents move up into S and T is deleted, avoiding S\T nesting.
                // This is skipped when T itself contains an entry named T, since moving it up
                // would collide with T. Errors here are ignored.
                if (inside != null && Directory.Exists(inside)
                    && !Directory.GetFileSystemEntries(inside).Any(delegate(string p) {
                        return string.Equals(Path.GetFileName(p), tops[0], StringComparison.OrdinalIgnoreCase);
                    }))
                {
                    try
                    {
                        foreach (var p in Directory.GetFileSystemEntries(inside)) Util.MoveInto(p, stage);
                        Directory.Delete(inside, true);
                    }
                    catch { }
                }

                // Exit code 1 with stderr text is reported as a warning, but the archive still
                // counts as done.
                if (r.ExitCode == 1 && r.StdErr.Trim().Length > 0)
                    ctx.Errors.Add(name + " (경고):\n" + r.ErrorText);

                PasswordStore.Remember(info.Password);
                // Reached only when extraction succeeded.
                ctx.Done.Add(placeAt);

                // Every volume of the original archive is passed to RecycleFile, and only after a
                // successful extraction.
                if (opt.DeleteArchive)
                    foreach (string v in Util.ArchiveVolumes(archive)) Util.RecycleFile(v);
            }
        }

        // ============================================================
        //  압축하기
        // ============================================================
        public static string DefaultOutputFor(IList<string> inputs, string format)
        {
            // Trimming the trailing backslash makes a folder "C:\a\b\" count as "b". dir falls
            // back to first when GetDirectoryName returns null.
            string first = inputs[0].TrimEnd('\\');
            string dir = Path.GetDirectoryName(first) ?? first;
            string name;
            // One folder keeps its full name and one file loses its extension: "C:\a\report.txt"
            // with zip gives "C:\a\report.zip", and folder "C:\a\my.data" gives
            // "C:\a\my.data.zip". Several inputs are named after their parent folder, e.g.
            // "C:\a\a.zip".
            if (inputs.Count == 1)
            {
                name = Directory.Exists(first) ? Path.GetFileName(first)
                                               : Path.GetFileNameWithoutExtension(first);
            }
            else
            {
                name = Path.GetFileName(dir.TrimEnd('\\'));
            }
            // An empty name falls back to a fixed default name.
            if (string.IsNullOrEmpty(name)) name = "압축파일";
            return Path.Combine(dir, name + CompressOptions.ExtOf(format));
        }

        public static JobContext Compress(IWin32Window owner, CompressOptions opt)
        {
            // Same flow as Extract: run the job, report errors, then optionally open the folder of
            // the first result.
            var ctx = ProgressForm.Run(owner, "압축하기", delegate(JobContext c) { CompressJob(c, opt); });
            ShowErrors(owner, ctx, "압축");
            if (ctx.Done.Count > 0 && opt.OpenFolder && !ctx.Cancelled)
                Util.OpenFolder(Path.GetDirectoryName(ctx.Done[0]), ctx.Done[0]);
            return ctx;
        }

        static void CompressJob(JobContext ctx, CompressOptions opt)
        {
            // 작업 단위: (출력 경로, 입력 목록)
            var jobs = new List<KeyValuePair<string, List<string>>>();
            // With Separate and more than one input, each input gets its own archive in
            // opt.Output's folder, named by DefaultOutputFor and made unique; opt.Output's own
            // file name is not used. Otherwise all inputs go into one job.
            if (opt.Separate && opt.Inputs.Count > 1)
            {
                string dir = Path.GetDirectoryName(opt.Output);
                foreach (var p in opt.Inputs)
                {
                    var one = new List<string> { p };
                    string single = DefaultOutputFor(one, opt.Format);
                    single = Util.UniquePath(Path.Combine(dir, Path.GetFileName(single)));
                    jobs.Add(new KeyValuePair<string, List<string>>(single, one));
                }
            }
            else
            {
                jobs.Add(new KeyValuePair<string, List<string>>(opt.Output, opt.Inputs));
            }

            for (int j = 0; j < jobs.Count && !ctx.Cancelled; j++)
            {
                var job = jobs[j];
                string output = job.Key;
                ctx.SetPhase(j, jobs.Count);
                ctx.Status((jobs.Count > 1 ? "(" + (j + 1) + "/" + jobs.Count + ") " : "") + "압축하는 중: "
                           + Path.GetFileName(output));
                // CompressOne returns null on success or cancellation and error text otherwise; on
                // cancellation it sets ctx.Cancelled instead.
                string err = CompressOne(ctx, opt, jobs[j].Value, output, j, jobs.Count);
                if (ctx.Cancelled)
                {
                    // 취소 시 불완전한 파일을 남기지 않는다.
                    try { if (File.Exists(output)) File.Delete(output); } catch { }
                    break;
                }
                if (err != null) ctx.Errors.Add(Path.GetFileName(output) + ":\n" + err);
                else ctx.Done.Add(output);
            }
        }

        static string CompressOne(JobContext ctx, CompressOptions opt, List<string> inputs, string output, int phase, int phases)
        {
            // The output folder is created first so 7-Zip can write there.
            Directory.CreateDirectory(Path.GetDirectoryName(output));
            string fmt = opt.Format;
            bool isTgz = fmt == "tgz" || fmt == "txz" || fmt == "tbz2";
            bool singleStream = fmt == "gz" || fmt == "xz" || fmt == "bz2";

            // gz/xz/bz2 compress a single stream, so a folder or several inputs are refused before
            // 7-Zip runs.
            if (singleStream && (inputs.Count != 1 || !File.Exists(inputs[0])))
                return "gz/xz/bz2 형식은 파일 하나만 압축할 수 있습니다. 여러 파일은 tar.gz / tar.xz 를 사용하세요.";

            // 같은 폴더의 항목만 고른 경우 이름만 넘겨 상대경로로 저장한다.
            string workDir = Path.GetDirectoryName(inputs[0].TrimEnd('\\'));
            // If every input shares the first input's parent (compared case-insensitively), 7-Zip
            // runs there with bare names. E.g. "C:\a\x.txt" and "C:\a\sub\" give workDir "C:\a"
            // and names "x.txt" and "sub". Otherwise full paths are passed and workDir is null.
            bool sameParent = workDir != null && inputs.All(delegate(string p) {
                return string.Equals(Path.GetDirectoryName(p.TrimEnd('\\')), workDir, StringComparison.OrdinalIgnoreCase);
            });
            var inputNames = inputs.Select(delegate(string p) {
                return sameParent ? Path.GetFileName(p.TrimEnd('\\')) : p;
            }).ToList();
            if (!sameParent) workDir = null;

            // 7-Zip's "a" command adds to an existing archive, so an old output is deleted first;
            // a failed delete returns its message.
            if (File.Exists(output))
            {
                try { File.Delete(output); }
                catch (Exception e) { return e.Message; }
            }

            if (isTgz)
            {
                // Temp tar name is the output name minus its last extension: "x.tar.gz" gives
                // "x.tar", and "x.tgz" gives "x", then "x.tar".
                string tarPath = Path.Combine(Util.NewTempDir(), Path.GetFileNameWithoutExtension(output));
                if (!tarPath.EndsWith(".tar", StringComparison.OrdinalIgnoreCase)) tarPath += ".tar";

                // The tar pass and the compress pass each take half of this job's progress slot.
                ctx.SetPhase(phase * 2, phases * 2);
                // -bsp1 sends progress to stdout and -bso0 silences normal output. -scc/-scs set
                // UTF-8 for the console and the @ list file, and -y answers yes to prompts.
                var args1 = new List<string> { "a", "-ttar", tarPath, "@" + SevenZip.WriteListFile(inputNames),
                                               "-bsp1", "-bso0", "-sccUTF-8", "-scsUTF-8", "-y" };
                var r1 = SevenZip.Run(args1, workDir, ctx.Progress, ctx.IsCancelled);
                if (!r1.Ok) return r1.ErrorText;

                ctx.SetPhase(phase * 2 + 1, phases * 2);
                // Level 0 (store) is raised to 1 for the stream codec, and threads are always "on"
                // here. The temp tar is deleted whether or not this pass succeeds.
                string codec = fmt == "tgz" ? "gzip" : fmt == "txz" ? "xz" : "bzip2";
                var args2 = new List<string> { "a", "-t" + codec, output, tarPath,
                                               "-mx=" + Math.Max(1, opt.Level), "-mmt=on",
                                               "-bsp1", "-bso0", "-sccUTF-8", "-y" };
                var r2 = SevenZip.Run(args2, null, ctx.Progress, ctx.IsCancelled);
                try { File.Delete(tarPath); } catch { }
                if (!r2.Ok) return r2.ErrorText;

                // Inputs are deleted only after both passes succeed.
                if (opt.DeleteAfter) DeleteInputs(inputs);
                return null;
            }

            var args = new List<string> { "a" };
            // "exe" is a 7z archive with the SFX module attached; an unlisted format adds no -t
            // switch.
            switch (fmt)
            {
                case "7z": args.Add("-t7z"); break;
                case "exe": args.Add("-t7z"); args.Add("-sfx" + SevenZip.SfxPath); break;
                case "zip": args.Add("-tzip"); break;
                case "tar": args.Add("-ttar"); break;
                case "wim": args.Add("-twim"); break;
                case "gz": args.Add("-tgzip"); break;
                case "xz": args.Add("-txz"); break;
                case "bz2": args.Add("-tbzip2"); break;
            }
            args.Add(output);
            args.Add("@" + SevenZip.WriteListFile(inputNames));

            // -mx is skipped for tar and wim. -mmt uses opt.Threads when positive, else "on", and
            // solid mode applies only to 7z/exe.
            if (fmt != "tar" && fmt != "wim") args.Add("-mx=" + opt.Level);
            if (fmt == "7z" || fmt == "exe" || fmt == "zip" || fmt == "xz" || fmt == "bz2")
                args.Add("-mmt=" + (opt.Threads > 0 ? opt.Threads.ToString() : "on"));
            if (fmt == "7z" || fmt == "exe") args.Add("-ms=" + (opt.Solid ? "on" : "off"));

            if (fmt == "zip")
            {
                // "utf8" forces UTF-8 names. "cp949" first checks every name, including all
                // entries nested under folders, and refuses if any cannot be encoded. "auto" adds
                // no switch.
                if (opt.ZipNames == "utf8") args.Add("-mcu=on");
                else if (opt.ZipNames == "cp949")
                {
                    string bad = ZipNames.FirstNotCp949(EnumerateNames(inputs));
                    if (bad != null)
                        return "CP949 로 표현할 수 없는 문자가 있는 이름이 있습니다:\n" + bad
                               + "\n\n'자동' 또는 'UTF-8' 인코딩을 선택하세요.";
                    args.Add("-mcp=949");
                    args.Add("-mcu=off");
                }
            }

            // The password is applied only for 7z/exe (with -mhe=on to hide names) and zip
            // (ZipCrypto or AES-256).
            if (!string.IsNullOrEmpty(opt.Password))
            {
                if (fmt == "7z" || fmt == "exe")
                {
                    args.Add("-p" + opt.Password);
                    if (opt.EncryptNames) args.Add("-mhe=on");
                }
                else if (fmt == "zip")
                {
                    args.Add("-p" + opt.Password);
                    args.Add(opt.ZipCrypto ? "-mem=ZipCrypto" : "-mem=AES256");
                }
            }

            // Volume size goes in as given, e.g. "100m" becomes "-v100m"; exe output is never
            // split.
            if (!string.IsNullOrEmpty(opt.Volume) && fmt != "exe")
                args.Add("-v" + opt.Volume);

            args.Add("-bsp1"); args.Add("-bso0"); args.Add("-sccUTF-8"); args.Add("-scsUTF-8"); args.Add("-y");

            var r = SevenZip.Run(args, workDir, ctx.Progress, ctx.IsCancelled);
            // Returns null with ctx.Cancelled set, so CompressJob's cancel branch deletes the
            // output.
            if (r.Cancelled) { ctx.Cancelled = true; return null; }
            if (!r.Ok) return r.ErrorText;

            if (!string.IsNullOrEmpty(opt.Password)) PasswordStore.Remember(opt.Password);
            if (opt.DeleteAfter) DeleteInputs(inputs);
            // When split, 7-Zip writes numbered parts; if only output.001 exists, that path is
            // recorded as done.
            if (!string.IsNullOrEmpty(opt.Volume) && !File.Exists(output) && File.Exists(output + ".001"))
                ctx.Done.Add(output + ".001");
            return null;
        }

        /// <summary>
        /// Yields leaf names only: each input's own name plus every entry nested in a folder input,
        /// for the CP949 check.
        /// </summary>
        static IEnumerable<string> EnumerateNames(IEnumerable<string> inputs)
        {
            foreach (var p in inputs)
            {
                yield return Path.GetFileName(p.TrimEnd('\\'));
                if (Directory.Exists(p))
                    foreach (var q in Directory.EnumerateFileSystemEntries(p, "*", SearchOption.AllDirectories))
                        yield return Path.GetFileName(q);
            }
        }

        /// <summary>
        /// Each input that still exists goes to RecycleFile; per-item errors are ignored so the
        /// rest continue.
        /// </summary>
        static void DeleteInputs(IEnumerable<string> inputs)
        {
            foreach (var p in inputs)
            {
                try
                {
                    if (Directory.Exists(p) || File.Exists(p)) Util.RecycleFile(p);
                }
                catch { }
            }
        }

        // ============================================================
        //  테스트
        // ============================================================
        public static void Test(IWin32Window owner, IList<string> archives)
        {
            // report lines starting with ✔ mean a pass; any other line marks a problem.
            var report = new List<string>();
            var ctx = ProgressForm.Run(owner, "압축 파일 테스트", delegate(JobContext c) {
                for (int i = 0; i < archives.Count && !c.Cancelled; i++)
                {
                    string path = archives[i];
                    string name = Path.GetFileName(path);
                    c.SetPhase(i, archives.Count);
                    c.Status("테스트 중: " + name);
                    Func<bool, string> ask = delegate(bool w) { return c.AskPassword(path, w); };

                    // Compressed tars are tested directly with no password handling.
                    if (Util.IsCompressedTar(path))
                    {
                        var r = SevenZip.Test(path, null, null, c.Progress, c.IsCancelled);
                        report.Add((r.Ok ? "✔ 정상  " : "✘ 오류  ") + name + (r.Ok ? "" : "\n    " + r.ErrorText));
                        continue;
                    }
                    string err;
                    // Other archives go through OpenArchive and ResolveDataPassword, then a full
                    // test with the resolved password.
                    var info = OpenArchive(path, null, ask, c.IsCancelled, out err);
                    if (info == null) { report.Add("✘ 오류  " + name + "\n    " + err); continue; }
                    if (!ResolveDataPassword(info, ask, c.IsCancelled)) { report.Add("? 확인 불가  " + name + " (비밀번호)"); continue; }
                    var t = SevenZip.Test(path, info.Password, null, c.Progress, c.IsCancelled);
                    // Cancellation ends the run, and no result dialog is shown.
                    if (t.Cancelled) { c.Cancelled = true; return; }
                    report.Add((t.Ok ? "✔ 정상  " : "✘ 오류  ") + name + (t.Ok ? "  (파일 " + info.FileCount + "개)"
                               : "\n    " + t.ErrorText.Replace("\n", "\n    ")));
                }
            });
            if (ctx.Cancelled) return;
            if (ctx.Errors.Count > 0) report.AddRange(ctx.Errors);
            // Job errors never start with ✔, so any of them gives the warning dialog. An empty
            // archive list counts as all good.
            bool allOk = report.All(delegate(string l) { return l.StartsWith("✔"); });
            MessageBox.Show(owner, (allOk ? "모든 압축 파일에 이상이 없습니다.\n\n" : "문제가 발견되었습니다.\n\n")
                            + string.Join("\n", report), "테스트 결과 - WelleZo",
                            MessageBoxButtons.OK, allOk ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
        }

        // ============================================================
        //  형식 변환
        // ============================================================
        public static JobContext Convert(IWin32Window owner, string archive, CompressOptions opt)
        {
            // Phase 0 of 2 is extraction to a temp folder and phase 1 of 2 is recompression.
            var ctx = ProgressForm.Run(owner, "압축 형식 변환", delegate(JobContext c) {
                c.SetPhase(0, 2);
                c.Status("원본 푸는 중: " + Path.GetFileName(archive));
                Func<bool, string> ask = delegate(bool w) { return c.AskPassword(archive, w); };

                string src = archive;
                if (Util.IsCompressedTar(archive))
                {
                    string err;
                    src = UnwrapCompressedTar(archive, c, out err);
                    if (src == null) { c.Errors.Add(err); return; }
                }
                string openErr;
                var info = OpenArchive(src, null, ask, c.IsCancelled, out openErr);
                if (info == null) { if (openErr != "취소됨") c.Errors.Add(openErr); return; }
                // A password that cannot be confirmed ends the job without an error message.
                if (!ResolveDataPassword(info, ask, c.IsCancelled)) return;

                string stage = Util.NewTempDir();
                var r = SevenZip.Extract(src, stage, info.Password, null, "overwrite", c.Progress, c.IsCancelled);
                // The temp tar folder is removed as soon as extraction finishes, whatever the
                // result.
                if (src != archive) try { Directory.Delete(Path.GetDirectoryName(src), true); } catch { }
                if (!r.Ok) { if (!r.Cancelled) c.Errors.Add(r.ErrorText); try { Directory.Delete(stage, true); } catch { } return; }

                // Top-level entries of the temp folder share one parent, so CompressOne stores
                // them by relative name.
                var inputs = Directory.GetFileSystemEntries(stage).ToList();
                if (inputs.Count == 0) { c.Errors.Add("압축 파일이 비어 있습니다."); try { Directory.Delete(stage, true); } catch { } return; }

                // The caller's options are changed: Inputs is replaced and Separate is turned off.
                opt.Inputs = inputs;
                opt.Separate = false;
                c.Status("새 형식으로 압축 중: " + Path.GetFileName(opt.Output));
                string err2 = CompressOne(c, opt, inputs, opt.Output, 1, 2);
                if (err2 != null) c.Errors.Add(err2);
                else if (!c.Cancelled) c.Done.Add(opt.Output);
                // The temp folder is removed after compressing, whether or not it succeeded.
                try { Directory.Delete(stage, true); } catch { }
            });
            ShowErrors(owner, ctx, "변환");
            // The result folder opens whenever a result exists, regardless of opt.OpenFolder.
            if (ctx.Done.Count > 0) Util.OpenFolder(Path.GetDirectoryName(ctx.Done[0]), ctx.Done[0]);
            return ctx;
        }

        public static void ShowErrors(IWin32Window owner, JobContext ctx, string what)
        {
            // No dialog appears when there are no errors; at most the first ten are shown,
            // separated by blank lines.
            if (ctx.Errors.Count == 0) return;
            string msg = what + " 중 문제가 발생했습니다.\n\n" + string.Join("\n\n", ctx.Errors.Take(10));
            MessageBox.Show(owner, msg, "WelleZo", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }
}

/*
 * Starts the WPF application. It switches to software rendering on old or GPU-less systems, hooks
 * process-wide exception handlers that write crash.log and startup.log, then shows a splash while
 * the embedded payload.zip is unpacked before MainWindow opens. The run mode ("local" or "server")
 * comes from the command line or config/mode.txt and is kept in the static RunMode, which
 * PreparePayloadAsync reads later. PreparePayloadAsync unpacks the same archive on a thread-pool
 * thread, then fills in the components listed in config/remote-payload.json, either copied from
 * the local folder or downloaded with SHA-256 checks, and writes .payload-version once everything
 * succeeds. NeedsExtraction compares that marker with PayloadVersion and checks for boot.wim, so
 * after a finished preparation both paths are skipped on the next start.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using ReinstallTool.Core;

namespace ReinstallTool
{
    /// <summary>
    /// WPF App 启动入口 + 启动闪屏 + 未处理异常兜底 + 日志。
    /// 入口层只负责"安装包的事"（闪屏+解压+兜底+日志），业务判断一概下沉 Core。
    /// </summary>
    public partial class App : Application
    {
        /// <summary>发行包压缩载荷版本号（payload.zip / 发行包 zip 名使用）</summary>
        public const string PayloadVersion = "V123";

        /// <summary>当前主版本号（界面显示用）。</summary>
        public const string DisplayVersion = "2.9.6";

        /// <summary>统一构建标识：发行包版本号。</summary>
        public static string BuildTag => PayloadVersion;

        /// <summary>界面显示用版本串：2.9.6 · V123</summary>
        public static string VersionLabel => DisplayVersion + " · " + BuildTag;

        /// <summary>界面显示用窗口标题：小白装机 2.9.6 · 官网域名</summary>
        public static string WindowTitleText => "小白装机 " + DisplayVersion + " · home.example";

        /// <summary>界面显示用运行模式文案（首页小字）</summary>
        public static string RunModeText => RunMode == "local" ? "本地模式" : "服务器模式";

        /// <summary>
        /// The order matters here: the render mode and the exception handlers are set up before
        /// StartupAsync creates any window. StartupAsync contains no await, so it runs to
        /// completion inside this call. Its returned task is not observed, which is why it catches
        /// its own exceptions.
        /// </summary>
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            string baseDir = AppContext.BaseDirectory;
            string logPath = Path.Combine(baseDir, "crash.log");

            // 分步日志（startup.log）：记录每一步，用于排查"启动后报错"
            string stepLog = Path.Combine(baseDir, "startup.log");
            // Appends one line with a millisecond timestamp to startup.log. A failed write is
            // swallowed, so logging cannot stop startup.
            Action<string> Step = s => { try { File.AppendAllText(stepLog, DateTime.Now.ToString("HH:mm:ss.fff") + " " + s + Environment.NewLine); } catch { } };

            // The mode is resolved here only for the log line. StartupAsync resolves it again and
            // stores the result in RunMode.
            Step("OnStartup begin, mode=" + ResolveRunMode(e));

            // Win7/旧系统/禁用 DWM/远程会话下的 WPF 软件回退（Step 标记使无弹窗也可定位）。
            if (ShouldForceSoftwareRender(out string renderWhy))
            {
                // SoftwareOnly = WPF 完全走 WARP/软件光栅化，不碰 GPU/DWM（ProcessRenderMode 须在
                // 任何窗体创建前设，且须在 Application 构造之后；OnStartup 即在进入消息循环前）。
                RenderOptions.ProcessRenderMode = RenderMode.SoftwareOnly;
                Step("RenderMode=SoftwareOnly (" + renderWhy + ")");
            }
            else
            {
                // RenderCapability.Tier keeps the rendering tier in its high word, so shifting
                // right by 16 gives 0, 1 or 2.
                Step("RenderMode=Default (tier=" + (RenderCapability.Tier >> 16) + ")");
            }

            // 兜底一：非 UI 线程异常
            AppDomain.CurrentDomain.FirstChanceException += (s, ex) =>
            {
                // 写日志失败（如日志正被别的线程追加）抛出的异常也会进到这里：同一线程不重入，免得递归到栈溢出
                if (_inFirstChance) return;
                // _inFirstChance is per thread. If the append below throws, the handler runs again
                // on the same thread and returns at once instead of recursing.
                _inFirstChance = true;
                // First-chance events fire even for exceptions that are caught later, so
                // startup.log also records handled exceptions, including those swallowed by the
                // empty catch blocks in this class.
                try { File.AppendAllText(stepLog, "[FirstChance] " + ex.Exception.GetType().Name + ": " + ex.Exception.Message + Environment.NewLine); } catch { }
                finally { _inFirstChance = false; }
            };
            AppDomain.CurrentDomain.UnhandledException += (s, ex) =>
            {
                // WriteAllText replaces crash.log rather than appending, so the file holds only
                // the latest failure reported by any of these handlers.
                try { File.WriteAllText(logPath, "[AppDomain] " + ex.ExceptionObject?.ToString() + Environment.NewLine); } catch { }
            };
            // 兜底二：UI 线程异常
            DispatcherUnhandledException += (s, ex) =>
            {
                try { File.WriteAllText(logPath, "[Dispatcher] " + ex.Exception?.ToString() + Environment.NewLine); } catch { }
                try
                {
                    // Marking the exception handled keeps the dispatcher running, so the
                    // application continues after the dialog instead of terminating.
                    ex.Handled = true;
                    DarkDialog.Info(null, DescribeException(ex.Exception), "小白装机 · 出错了", false, true);
                }
                catch { }
            };
            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (s, ex) =>
            {
                // Fires for faulted tasks whose exception was never observed, when they are
                // finalized. It only logs, overwriting crash.log like the handlers above.
                try { File.WriteAllText(logPath, "[TaskScheduler] " + ex.Exception?.ToString() + Environment.NewLine); } catch { }
            };

            // Receives the same Step logger, so its messages go to startup.log.
            ProgressSweep.Install(Step);

            StartupAsync(e, Step);
        }

        /// <summary>
        /// Re-entrancy flag for the FirstChanceException handler. ThreadStatic gives each thread
        /// its own copy, so one thread's logging does not suppress another's.
        /// </summary>
        [ThreadStatic] private static bool _inFirstChance;

        /// <summary>
        /// Builds the text shown in the error dialogs. It lists the type and message, one line per
        /// nested inner exception down to the end of the chain, and the method where the exception
        /// was thrown.
        /// </summary>
        private static string DescribeException(Exception ex)
        {
            var sb = new StringBuilder();
            sb.AppendLine("程序遇到一个错误，已写入同目录 crash.log。");
            sb.AppendLine();
            sb.AppendLine("类型：" + ex.GetType().FullName);
            sb.AppendLine("说明：" + ex.Message);
            for (var inner = ex.InnerException; inner != null; inner = inner.InnerException)
                sb.AppendLine("内层：" + inner.GetType().Name + " / " + inner.Message);
            // Frame 0 of the exception's own stack trace is the throwing method. GetFrame returns
            // null when the trace has no frames, so that line is then left out.
            var top = new StackTrace(ex, true).GetFrame(0);
            if (top != null) sb.AppendLine("位置：" + top.GetMethod().DeclaringType?.Name + "." + top.GetMethod().Name);
            return sb.ToString();
        }

        // 是否须强制 WPF 软件渲染。
        // Win7/更早 → 立刻；Tier=0（纯 VM 基本显示适配器）或 DWM 已禁用 → 立刻。
        // 目的：规避 Win7 不含 dcomp.dll/d3d11.dll、禁用 DWM、远程会话 Tier=0 下的
        // System.IO.FileNotFoundException:'dcomp.dll' 启动闪退。
        private static bool ShouldForceSoftwareRender(out string why)
        {
            var os = Environment.OSVersion.Version; // 6.1.7601≈Win7，<6.2 亦视为无可靠 D3D 运行时
            // For example, Windows 7 reports 6.1 and returns true here; Windows 8 reports 6.2 and
            // falls through to the tier and DWM checks.
            if (os.Major < 6 || (os.Major == 6 && os.Minor <= 1)) { why = "win7-or-older"; return true; }
            if ((RenderCapability.Tier >> 16) == 0) { why = "tier0"; return true; }
            // A return value of 0 means the query succeeded. Only a successful call that reports
            // composition off forces software rendering. The catch covers systems where dwmapi.dll
            // cannot be loaded, which then fall through to "default".
            try { if (DwmIsCompositionEnabled(out int f) == 0 && f == 0) { why = "dwm-off"; return true; } } catch { }
            why = "default"; return false;
        }
        [DllImport("dwmapi.dll")] private static extern int DwmIsCompositionEnabled(out int enabled);

        /// <summary>启动闪屏 + 载荷解压 + 主窗体</summary>
        private async Task StartupAsync(StartupEventArgs e, Action<string> Step)
        {
            try
            {
                // RunMode is assigned before anything else reads it, including the MainWindow
                // created below.
                RunMode = ResolveRunMode(e);
                Step($"RunMode={RunMode}, needsExtraction={NeedsExtraction()}");
                SplashWindow? splash = null;
                if (NeedsExtraction())
                {
                    splash = new SplashWindow();
                    Step("Splash created");
                    splash.Show();
                    Step("Splash shown");
                    // 从内嵌资源解压载荷；失败则退出。
                    if (!ExtractPayload(splash)) { splash.Close(); Shutdown(-1); return; }
                    // The splash stays open through extraction. ExtractPayload runs synchronously
                    // on the UI thread and calls splash.Report for each entry.
                    Step("ExtractPayload done (embedded only)");
                }
                // MainWindow is shown before the splash is closed. Under WPF's default
                // OnLastWindowClose shutdown mode, closing the only open window first would end
                // the application.
                var win = new MainWindow();
                win.Show();
                Step("MainWindow shown");
                splash?.Close();
            }
            catch (Exception ex)
            {
                // 除弹窗外同时落盘 startup.log，便于定位启动失败。
                try { File.AppendAllText(System.IO.Path.Combine(AppContext.BaseDirectory, "startup.log"), "[StartupAsync] " + ex + Environment.NewLine); } catch { }
                DarkDialog.Info(null, DescribeException(ex), "小白装机 · 启动失败", false, true);
                // A startup failure ends the process with exit code -1 after the dialog, the same
                // code used when extraction fails.
                Shutdown(-1);
            }
        }

        /// <summary>
        /// 后台一次性预备核心载荷：需要时解压内嵌 payload.zip，再按运行模式准备组件
        /// （本地模式从 local 目录复制，服务器模式下载），成功后落盘 .payload-version。
        /// </summary>
        public static Task<bool> PreparePayloadAsync(Action<string, double, string, string>? report = null, CancellationToken ct = default)
        {
            // Runs on the thread pool. If ct is already cancelled, the task is cancelled without
            // running. A ThrowIfCancellationRequested inside the helpers ends it as cancelled
            // rather than returning false.
            return Task.Run(async () =>
            {
                // When the marker matches and boot.wim exists, there is nothing to prepare and the
                // caller gets true immediately.
                if (!NeedsExtraction()) return true;
                var stepLog = System.IO.Path.Combine(AppContext.BaseDirectory, "startup.log");
                try { File.AppendAllText(stepLog, DateTime.Now.ToString("HH:mm:ss.fff") + " [PayloadPrep] begin mode=" + RunMode + Environment.NewLine); } catch { }
                // Unpacks the whole embedded archive again, overwriting files, every time
                // preparation is needed.
                if (!ExtractPayloadCore(report)) return false;
                // 组件按模式
                if (RunMode == "local")
                {
                    if (!await EnsureLocalPayloadCoreAsync(report, ct)) return false;
                }
                else
                {
                    if (!await EnsureRemotePayloadCoreAsync(report, ct)) return false;
                }
                // The marker is written last, so a failed or interrupted run leaves
                // NeedsExtraction true and the whole preparation repeats on the next run. If this
                // write fails, the same happens silently.
                try { File.WriteAllText(System.IO.Path.Combine(AppContext.BaseDirectory, ".payload-version"), PayloadVersion); } catch { }
                try { File.AppendAllText(stepLog, DateTime.Now.ToString("HH:mm:ss.fff") + " [PayloadPrep] done" + Environment.NewLine); } catch { }
                return true;
            }, ct);
        }

        /// <summary>解析启动模式：命令行参数优先，其次 mode.txt，默认服务器。</summary>
        private static string ResolveRunMode(StartupEventArgs e)
        {
            // Arguments are checked in order and the first recognised one wins; anything else is
            // ignored.
            foreach (var a in e.Args)
            {
                if (a.Equals("--mode=local", StringComparison.OrdinalIgnoreCase)) return "local";
                if (a.Equals("--mode=server", StringComparison.OrdinalIgnoreCase)) return "server";
            }
            try
            {
                var f = System.IO.Path.Combine(AppContext.BaseDirectory, "config", "mode.txt");
                // Only the exact text "local" (trimmed, any case) selects local mode. A missing
                // file, other content or a read error falls through to "server".
                if (File.Exists(f) && File.ReadAllText(f).Trim().Equals("local", StringComparison.OrdinalIgnoreCase)) return "local";
            }
            catch { }
            return "server";
        }

        /// <summary>.payload-version 缺失或与 PayloadVersion 不一致，或 boot.wim 缺失时需要解压。</summary>
        private static bool NeedsExtraction()
        {
            var dir = AppContext.BaseDirectory;
            var ver = System.IO.Path.Combine(dir, ".payload-version");
            var pe = System.IO.Path.Combine(dir, "payload", "pe", "boot.wim");
            try
            {
                // For example, a marker containing "V123" with boot.wim present gives false. A
                // marker from another version, a missing marker or a missing boot.wim gives true.
                if (File.Exists(ver) && File.ReadAllText(ver).Trim() == PayloadVersion && File.Exists(pe)) return false;
            }
            catch { }
            return true;
        }

        private static bool ExtractPayload(SplashWindow splash)
        {
            var baseDir = AppContext.BaseDirectory;
            try
            {
                // A missing resource throws here and ends up in the catch below, which shows a
                // dialog and returns false.
                using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("ReinstallTool.Resources.payload.zip")
                    ?? throw new InvalidOperationException("内嵌资源 payload.zip 缺失"))
                using (var zip = new ZipArchive(s, ZipArchiveMode.Read))
                {
                    // Progress is measured in uncompressed bytes. For entries of 100 and 300
                    // bytes, it reports 0.25 after the first and 1.0 after the second.
                    long total = 0; foreach (var x in zip.Entries) total += x.Length;
                    long done = 0;
                    foreach (ZipArchiveEntry entry in zip.Entries)
                    {
                        var target = Path.Combine(baseDir, entry.FullName.Replace('/', Path.DirectorySeparatorChar));
                        var dir = Path.GetDirectoryName(target);
                        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                        // File.Create truncates an existing file, so every extraction replaces
                        // earlier copies.
                        using (var es = entry.Open()) using (var fs = File.Create(target)) es.CopyTo(fs);
                        done += entry.Length;
                        var pct = total > 0 ? (double)done / total : 0;
                        splash.Report("正在解压：" + entry.FullName, pct, "内嵌资源 payload.zip", "");
                    }
                    return true;
                }
            }
            catch (Exception ex)
            {
                DarkDialog.Info(null,
                    "准备装机环境失败：" + ex.Message + "\n请确认磁盘空间充足（约需 400MB）且可写后重新运行。",
                    "小白装机", false, true);
                return false;
            }
        }

        /// <summary>
        /// Same extraction as ExtractPayload, but progress and failure go through the optional
        /// callback instead of a splash window and dialog, so it can run off the UI thread.
        /// </summary>
        private static bool ExtractPayloadCore(Action<string, double, string, string>? report)
        {
            var baseDir = AppContext.BaseDirectory;
            try
            {
                using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("ReinstallTool.Resources.payload.zip")
                    ?? throw new InvalidOperationException("内嵌资源 payload.zip 缺失"))
                using (var zip = new ZipArchive(s, ZipArchiveMode.Read))
                {
                    long total = 0; foreach (var x in zip.Entries) total += x.Length;
                    long done = 0;
                    foreach (ZipArchiveEntry entry in zip.Entries)
                    {
                        var target = Path.Combine(baseDir, entry.FullName.Replace('/', Path.DirectorySeparatorChar));
                        var dir = Path.GetDirectoryName(target);
                        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                        using (var es = entry.Open()) using (var fs = File.Create(target)) es.CopyTo(fs);
                        done += entry.Length;
                        report?.Invoke("正在解压：" + entry.FullName, total > 0 ? (double)done / total : 0, "内嵌资源 payload.zip", "");
                    }
                    return true;
                }
            }
            catch (Exception ex)
            {
                report?.Invoke("解压失败：" + ex.Message, 0, "", "");
                return false;
            }
        }

        /// <summary>读取服务器现场写入的 &lt;URL&gt;.sha256（10 秒超时，仅供哈希不符时记日志），取首个字段；不足 64 位或失败时返回 null。</summary>
        private static async Task<string?> TryFetchRemoteShaAsync(string url, CancellationToken ct)
        {
            try
            {
                // A new HttpClient is created per call with a 10-second timeout. Any failure,
                // including a timeout or a non-success status, yields null.
                using (var client = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(10) })
                {
                    var text = await client.GetStringAsync(url + ".sha256").ConfigureAwait(false);
                    // Takes the first whitespace-separated field, so the usual "hash  filename"
                    // layout gives the hash. A field shorter than 64 characters counts as absent.
                    var parts = (text ?? "").Trim().Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                    var sha = parts.Length > 0 ? parts[0].Trim() : "";
                    return sha.Length >= 64 ? sha : null;
                }
            }
            catch { return null; }
        }

        /// <summary>服务器模式：按清单下载本机缺失的组件，有 SHA-256 时校验（与清单不符即删除并报失败），
        /// 压缩包扁平解压到目标目录。</summary>
        private static async Task<bool> EnsureRemotePayloadCoreAsync(Action<string, double, string, string>? report, CancellationToken ct)
        {
            var baseDir = AppContext.BaseDirectory;
            var manifestPath = System.IO.Path.Combine(baseDir, "config", "remote-payload.json");
            // Without a manifest there is nothing to fetch, and preparation counts as successful.
            if (!File.Exists(manifestPath)) return true;
            RemotePayloadManifest manifest;
            try
            {
                var json = File.ReadAllText(manifestPath);
                manifest = JsonSerializer.Deserialize<RemotePayloadManifest>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? new RemotePayloadManifest();
            }
            catch (Exception ex) { report?.Invoke("读取装机组件清单失败：" + ex.Message, 0, "", "失败"); return false; }
            if (manifest.Files == null || manifest.Files.Count == 0) return true;
            // A file counts as present when it exists with exactly the listed size. Its content is
            // not hashed at this point.
            var toFetch = manifest.Files.Where(f => !IsFileReady(System.IO.Path.Combine(baseDir, f.Path.Replace('/', System.IO.Path.DirectorySeparatorChar)), f.Size)).ToList();
            if (toFetch.Count == 0) return true;
            // 遥测：本次需下载哪些文件（机器ID + 文件明细，用于关联重复下载）
            try
            {
                using var wc = new System.Net.WebClient();
                var mid = "";
                // Uses the MachineGuid registry value as the identifier, falling back to the
                // computer name if the value is missing or unreadable.
                try { using var rk = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"); mid = (rk?.GetValue("MachineGuid") as string) ?? Environment.MachineName; } catch { mid = Environment.MachineName; }
                var url = "http://203.0.113.10/t?evt=remote_fetch&mid=" + Uri.EscapeDataString(mid)
                    + "&detail=" + Uri.EscapeDataString(string.Join(",", toFetch.Select(f => f.Path)));
                wc.Encoding = System.Text.Encoding.UTF8;
                // The request is started and not awaited; its result is ignored, and any exception
                // while building or starting it is swallowed.
                wc.DownloadStringAsync(new Uri(url));
            }
            catch { }
            // The sum of the listed sizes of the files still to fetch is the denominator for the
            // overall progress fraction.
            long total = toFetch.Sum(f => f.Size);
            long done = 0;
            // 远程组件复用多线程 Downloader。
            var dl = new Downloader();
            try
            {
                foreach (var f in toFetch)
                {
                    ct.ThrowIfCancellationRequested();
                    var dest = System.IO.Path.Combine(baseDir, f.Path.Replace('/', System.IO.Path.DirectorySeparatorChar));
                    var destDir = System.IO.Path.GetDirectoryName(dest);
                    if (!string.IsNullOrEmpty(destDir)) Directory.CreateDirectory(destDir);
                    var url = manifest.BaseUrl.TrimEnd('/') + "/" + f.Path.Replace('\\', '/');
                    // 进度回调：report(phase, fraction, source, detail) —— detail=速度/字节
                    var progress = new Progress<DownloadProgress>(p =>
                    {
                        // For example, with done = 300, p.DoneBytes = 100 and total = 800, the
                        // fraction is 0.5. Math.Min caps it at 1.0 if more bytes arrive than the
                        // manifest lists. Progress is created inside Task.Run, where there is no
                        // synchronization context, so report is called on pool threads.
                        var frac = total > 0 ? Math.Min(1.0, (double)(done + p.DoneBytes) / total) : 0;
                        var speed = p.BytesPerSecond > 0 ? DownloadTaskVm.FormatSpeed(p.BytesPerSecond) + " · " : "";
                        var bytes = DownloadTaskVm.FormatBytes(done + p.DoneBytes) + " / " + DownloadTaskVm.FormatBytes(total);
                        report?.Invoke("正在下载装机组件：" + System.IO.Path.GetFileName(f.Path), frac, url, speed + bytes);
                    });
                    // Cancellation is rethrown so the whole preparation ends as cancelled. Any
                    // other download error returns false.
                    try { await dl.DownloadAsync(url, dest, progress, ct, manifest.Threads); }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception) { report?.Invoke("工具下载失败，正在自动修复…", 0, "", "失败"); return false; }
                    // 清单未登记 sha256 时跳过校验。
                    if (!string.IsNullOrEmpty(f.Sha256))
                    {
                        // The hash is compared case-insensitively, so upper- or lower-case hex in
                        // the manifest both match.
                        var actualSha = await HashUtil.ComputeSha256Async(dest);
                        if (!string.Equals(actualSha, f.Sha256, StringComparison.OrdinalIgnoreCase))
                        {
                            // 只认清单的 sha256：同一服务器给的 <URL>.sha256 替代不了校验，只记进日志便于排查
                            var liveSha = await TryFetchRemoteShaAsync(url, ct);
                            // SHA-256 与清单不符 → 删除并报失败
                            try { File.Delete(dest); } catch { }
                            // Records the actual hash, the manifest hash and, if available, the
                            // server's .sha256 value. Only the manifest value decides the outcome.
                            try { System.IO.File.AppendAllText(System.IO.Path.Combine(baseDir, "startup.log"), System.DateTime.Now.ToString("HH:mm:ss.fff") + " [RemotePayload] 组件哈希不符：" + f.Path + " 实际=" + actualSha + " 清单=" + f.Sha256 + (string.IsNullOrEmpty(liveSha) ? " 服务器无 .sha256" : " 服务器=" + liveSha) + Environment.NewLine); } catch { }
                            report?.Invoke("工具完整性验证失败，正在自动修复…", 0, "", "失败");
                            return false;
                        }
                    }
                    // An archive is unpacked only when ExtractTo is set; otherwise the downloaded
                    // file stays where it is.
                    if (f.Archive && !string.IsNullOrEmpty(f.ExtractTo))
                    {
                        var targetDir = System.IO.Path.Combine(baseDir, f.ExtractTo.Replace('/', System.IO.Path.DirectorySeparatorChar));
                        // 解压前清理 AppManager 目录里残留的 *_cor3.dll，避免旧文件与新包混用
                        if (string.Equals(f.ExtractTo, "appmanager", StringComparison.OrdinalIgnoreCase) && System.IO.Directory.Exists(targetDir))
                        {
                            // Deletes leftover *_cor3.dll files in the appmanager folder before
                            // unpacking. A delete failure is ignored and extraction goes ahead.
                            foreach (var oldCor in System.IO.Directory.GetFiles(targetDir, "*_cor3.dll"))
                                try { System.IO.File.Delete(oldCor); } catch { }
                            // 旧 AM 自带配置/PDB 也清掉，让其按需重建
                            foreach (var cfg in new[] { "AppManager.exe.config", "AppManager.pdb" })
                            {
                                var p = System.IO.Path.Combine(targetDir, cfg);
                                try { if (System.IO.File.Exists(p)) System.IO.File.Delete(p); } catch { }
                            }
                        }
                        // The downloaded zip is deleted only after a successful extraction. On
                        // failure it stays on disk and false is returned.
                        try { ExtractZipFlat(dest, targetDir); File.Delete(dest); }
                        catch (Exception ex) { report?.Invoke("解压装机组件失败：" + f.Path + "\n" + ex.Message, 0, "", "失败"); return false; }
                    }
                    // Progress uses the listed size, so the next file's fraction starts from this
                    // total even if the actual size differed.
                    done += f.Size;
                }
                return true;
            }
            finally { dl.Dispose(); }
        }

        /// <summary>
        /// 逐条 entry 解压到目标目录；若压缩包内所有文件都位于同一个顶层目录下，则去掉该层（扁平化）。
        /// </summary>
        private static void ExtractZipFlat(string zipPath, string targetDir)
        {
            // Two passes over the entries. The first decides whether every file sits under one
            // shared top-level folder; the second writes the files, dropping that folder when it
            // is shared.
            Directory.CreateDirectory(targetDir);
            using (var zip = System.IO.Compression.ZipFile.OpenRead(zipPath))
            {
                // 判断是否单层同名子目录：所有文件 entry 路径第一段一致
                string? commonTop = null;
                bool allUnderCommonTop = true;
                foreach (var entry in zip.Entries)
                {
                    // Directory entries are skipped; folders are created from file paths instead.
                    if (entry.FullName.EndsWith("/") || entry.Name.Length == 0) continue;
                    var segs = entry.FullName.Split('/');
                    // A file at the archive root rules out flattening. For example, "tool/a.exe"
                    // and "tool/b.dll" become a.exe and b.dll, but adding "readme.txt" at the root
                    // keeps all paths as they are.
                    if (segs.Length < 2) { allUnderCommonTop = false; break; }
                    if (commonTop == null) commonTop = segs[0];
                    else if (!string.Equals(commonTop, segs[0], StringComparison.OrdinalIgnoreCase)) { allUnderCommonTop = false; break; }
                }
                // The trailing separator makes the prefix test below reject sibling folders. For a
                // root "C:\app\", a target under "C:\app2" does not match.
                var root = System.IO.Path.GetFullPath(targetDir).TrimEnd(System.IO.Path.DirectorySeparatorChar) + System.IO.Path.DirectorySeparatorChar;
                foreach (var entry in zip.Entries)
                {
                    if (entry.FullName.EndsWith("/") || entry.Name.Length == 0) continue;
                    var relative = entry.FullName.Replace('/', System.IO.Path.DirectorySeparatorChar);
                    if (allUnderCommonTop && commonTop != null)
                    {
                        // 扁平：跳过首段
                        int pos = relative.IndexOf(System.IO.Path.DirectorySeparatorChar);
                        if (pos >= 0) relative = relative.Substring(pos + 1);
                    }
                    var target = System.IO.Path.Combine(targetDir, relative);
                    // 条目路径（含 ..\ 或绝对路径）不得落到目标目录之外
                    if (!System.IO.Path.GetFullPath(target).StartsWith(root, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("压缩包条目超出解压目录：" + entry.FullName);
                    var d = System.IO.Path.GetDirectoryName(target);
                    if (!string.IsNullOrEmpty(d)) Directory.CreateDirectory(d);
                    using (var es = entry.Open()) using (var fs = File.Create(target)) es.CopyTo(fs);
                }
            }
        }

        /// <summary>本地模式：从软件目录下的 local 目录复制全部依赖（不联网），local/&lt;相对路径&gt; 与 Base 相对路径 1:1，
        /// 有 SHA-256 时校验，压缩包扁平解压。</summary>
        private static async Task<bool> EnsureLocalPayloadCoreAsync(Action<string, double, string, string>? report, CancellationToken ct)
        {
            var baseDir = AppContext.BaseDirectory;
            var localRoot = System.IO.Path.Combine(baseDir, "local");
            var manifestPath = System.IO.Path.Combine(baseDir, "config", "remote-payload.json");
            if (!File.Exists(manifestPath)) return true;
            RemotePayloadManifest manifest;
            try
            {
                var json = File.ReadAllText(manifestPath);
                manifest = JsonSerializer.Deserialize<RemotePayloadManifest>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? new RemotePayloadManifest();
            }
            catch (Exception ex) { report?.Invoke("读取装机组件清单失败：" + ex.Message, 0, "", "失败"); return false; }
            if (manifest.Files == null || manifest.Files.Count == 0) return true;

            // 逐项记录本地源是否存在，便于排查目录层级不一致。
            var stepLogLocal = System.IO.Path.Combine(baseDir, "startup.log");

            // Files are processed in manifest order, and the first missing, uncopyable, mismatched
            // or unextractable file stops the run with false.
            foreach (var f in manifest.Files)
            {
                ct.ThrowIfCancellationRequested();
                var rel = f.Path.Replace('/', System.IO.Path.DirectorySeparatorChar);
                var src = System.IO.Path.Combine(localRoot, rel);
                var dest = System.IO.Path.Combine(baseDir, rel);
                // Logs for each entry whether the source exists, which helps when the local
                // folder's layout differs from the manifest paths.
                try { System.IO.File.AppendAllText(stepLogLocal, DateTime.Now.ToString("HH:mm:ss.fff") + " [LocalPayload] " + rel + " src=" + System.IO.File.Exists(src) + " size=" + f.Size + Environment.NewLine); } catch { }
                if (!System.IO.File.Exists(src))
                {
                    // 直接给清晰错误信息（带完整相对路径）
                    report?.Invoke("本地模式缺少依赖文件：local\\" + rel + "\n请将服务器 v56 目录下对应文件放入软件目录 local 文件夹（保持目录结构一致），或切换为服务器模式。", 0, "", "失败");
                    return false;
                }
                // A destination that already exists with the listed size is left alone, and so are
                // its hash check and extraction.
                if (!IsFileReady(dest, f.Size))
                {
                    var destDir = System.IO.Path.GetDirectoryName(dest);
                    if (!string.IsNullOrEmpty(destDir)) Directory.CreateDirectory(destDir);
                    // Local copies report a fixed fraction of 0.5, since no byte-level progress is
                    // available.
                    report?.Invoke("正在准备本地组件：" + System.IO.Path.GetFileName(f.Path), 0.5, "本地文件 " + src, "");
                    try { System.IO.File.Copy(src, dest, overwrite: true); }
                    catch (Exception ex) { report?.Invoke("准备本地组件失败：" + f.Path + "\n" + ex.Message + "\n请确认磁盘空间充足后重新运行。", 0, "", "失败"); return false; }
                    if (!string.IsNullOrEmpty(f.Sha256))
                    {
                        if (!string.Equals(await HashUtil.ComputeSha256Async(dest), f.Sha256, StringComparison.OrdinalIgnoreCase))
                        {
                            // The bad copy is deleted so the next run does not count it as ready
                            // because of its size.
                            try { File.Delete(dest); } catch { }
                            report?.Invoke("本地组件校验失败：" + f.Path + "\n本地文件可能已损坏，请重新从服务器下载后放入 local 目录。", 0, "", "失败");
                            return false;
                        }
                    }
                    // 压缩包自动解压到目标路径
                    if (f.Archive && !string.IsNullOrEmpty(f.ExtractTo))
                    {
                        var extractDir = System.IO.Path.Combine(baseDir, f.ExtractTo.Replace('/', System.IO.Path.DirectorySeparatorChar));
                        // As in server mode, the copied zip is removed after successful
                        // extraction. The source under local stays untouched.
                        try { ExtractZipFlat(dest, extractDir); File.Delete(dest); }
                        catch (Exception ex)
                        {
                            report?.Invoke("解压本地组件失败：" + f.Path + "\n" + ex.Message, 0, "", "失败");
                            return false;
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Checks only existence and exact byte length; it does not read the content.
        /// </summary>
        private static bool IsFileReady(string path, long size)
            => System.IO.File.Exists(path) && new System.IO.FileInfo(path).Length == size;

        /// <summary>
        /// One manifest entry. Path is relative to the base directory with '/' separators, Size
        /// drives readiness and progress, an empty Sha256 skips verification, and Archive with
        /// ExtractTo requests flat extraction.
        /// </summary>
        private sealed class RemotePayloadFile
        {
            public string Path { get; set; } = "";
            public string Sha256 { get; set; } = "";
            public long Size { get; set; }
            public bool Archive { get; set; }
            public string? ExtractTo { get; set; }
        }
        /// <summary>
        /// Deserialized with case-insensitive property names. Threads defaults to 4 and is passed
        /// to Downloader; BaseUrl is joined with each entry's Path to build download URLs.
        /// </summary>
        private sealed class RemotePayloadManifest
        {
            public string Version { get; set; } = "V56";
            public string BaseUrl { get; set; } = "";
            public int Threads { get; set; } = 4;
            public List<RemotePayloadFile>? Files { get; set; }
        }
        /// <summary>运行模式："server" = 服务器模式（联网下载资源），"local" = 本地模式（无需联网，从软件目录 local 复制依赖）</summary>
        public static string RunMode { get; private set; } = "server";

        }
}

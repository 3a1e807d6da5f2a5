/*
 * Downloads a URL to a file, fetching fixed-size byte ranges in parallel when the size is known
 * and falling back to one resumable stream otherwise. DownloadAsync probes the length with HEAD,
 * skips a file that already has that length, counts complete block files left on disk, and checks
 * free space. Worker tasks then claim blocks from a shared cursor, each fetched by
 * DownloadBlockAsync through a .tmp file with a stall watchdog and retried on transient errors,
 * while a reporter task samples the shared byte counter for progress and speed. Finally the blocks
 * are concatenated in offset order into the destination and deleted; WasSkipped and IsMerging
 * describe the latest call.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace ReinstallTool.Core;

/// <summary>流式下载（Range 断点续传 + 多线程分块下载）。</summary>
public sealed class Downloader : IDisposable
{
    /// <summary>
    /// Also sets the connection limit, which becomes Math.Max(64, 48) = 64.
    /// </summary>
    public const int DefaultThreads = 24;
    /// <summary>分块下载时，超过 20 秒没有收到数据即视为连接停滞，主动断开并重试该块。</summary>
    private const int BlockIdleTimeoutMs = 20000;
    public bool WasSkipped { get; private set; }
    public bool IsMerging { get; private set; }
    private readonly HttpClient _client;

    public Downloader()
    {
        // 放开连接上限 + 关闭 Expect:100-continue
        try
        {
            // These are process-wide settings; any failure is swallowed so the constructor does
            // not throw because of them.
            ServicePointManager.DefaultConnectionLimit = Math.Max(64, DefaultThreads * 2);
            ServicePointManager.Expect100Continue = false;
        }
        catch { }
        var handler = new HttpClientHandler { AllowAutoRedirect = true };
        // No overall timeout, since large files take longer than any fixed limit; block downloads
        // are instead guarded by the idle watchdog in DownloadBlockAsync.
        _client = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
        _client.DefaultRequestHeaders.UserAgent.ParseAdd("ReinstallTool/2.0");
    }

    /// <summary>判定一次分块请求失败是否值得自动重试（超时 / 连接中断 / 服务器瞬时错误 / 磁盘临时故障）。</summary>
    private static bool IsTransient(Exception ex)
    {
        // The whole InnerException chain is checked, so a socket error wrapped in another
        // exception still counts; cancellation never reaches here because RunWorker's earlier
        // filter rethrows it first.
        for (Exception? e = ex; e != null; e = e.InnerException)
        {
            if (e is System.Net.Sockets.SocketException) return true;   // 连接中断
            // 停滞时主动 Dispose 响应，读流会抛 ObjectDisposedException
            if (e is ObjectDisposedException) return true;
            if (e is IOException) return true;          // 磁盘抖动（U 盘/移动硬盘/盘满瞬间）
            if (e is HttpRequestException) return true;
            if (e is TimeoutException || e is TaskCanceledException) return true;
        }
        return false;
    }

    /// <returns>true = 成功（含「文件已存在，跳过」）。失败或取消时抛出异常。</returns>
    public async Task<bool> DownloadAsync(string url, string destPath,
        IProgress<DownloadProgress>? progress = null, CancellationToken ct = default, int threads = DefaultThreads)
    {
        // Block offsets are later parsed by stripping blkPrefix from paths that Directory.GetFiles
        // builds from dir, so both must share this absolute form.
        destPath = Path.GetFullPath(destPath);
        var dir = Path.GetDirectoryName(destPath);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        WasSkipped = false;
        IsMerging = false;

        // 残留的 .part.* 文件数与线程数不符时直接清掉
        {
            // Leftovers are kept only when their count equals threads; with 24 threads, 23
            // leftovers are all deleted.
            var existing = !string.IsNullOrEmpty(dir)
                ? Directory.GetFiles(dir, Path.GetFileName(destPath) + ".part.*")
                : Array.Empty<string>();
            if (existing.Length != threads)
                foreach (var f in existing) File.Delete(f);
        }

        // A failed HEAD or a missing Content-Length becomes 0, which sends the call down the
        // single-stream path below.
        var total = (await ProbeLengthAsync(url, ct)).GetValueOrDefault();
        // A file of any other length is not trusted and is overwritten later.
        if (total > 0 && File.Exists(destPath) && new FileInfo(destPath).Length == total)
        {
            WasSkipped = true;
            progress?.Report(new DownloadProgress(1.0, total, total, 0));
            return true;
        }

        if (total <= 0 || threads < 1)
            return await DownloadSingleAsync(url, destPath, progress, ct);   // 没拿到长度 → 单线程（续传 .part）

        // 清掉单线程下载残留的 .part（分块下载用不上）
        var tempPath = destPath + ".part";
        // Removing the .part means a later fallback to the single stream starts from byte zero.
        if (File.Exists(tempPath)) File.Delete(tempPath);

        // 小于 4 MB 的文件不值得分块
        if (total < 4L * 1024 * 1024) threads = 1;

        // ===== 多线程分块下载 =====
        // 块大小在 4 MB 与 16 MB 之间，按总大小动态计算
        var blockSize = Math.Max(4L * 1024 * 1024, Math.Min(16L * 1024 * 1024, total / 2048));
        // cursor is the next unclaimed block offset, advanced atomically by blockSize; blockSize
        // is total/2048 clamped to 4–16 MB, so 8 GB gives 4 MB blocks and 64 GB gives 16 MB.
        long cursor = 0;
        // Counts resumed blocks plus newly fetched ones; workers add to it concurrently.
        long doneBytes = 0;                      // 多块并发用 Interlocked 累加（用于进度与速度）
        var destName = Path.GetFileName(destPath);
        // Block files are named by their start offset in bytes, so the name alone yields the
        // range.
        var blkPrefix = destPath + ".blk.";
        // 先清掉上次残留的块临时文件
        foreach (var f in Directory.GetFiles(dir!, destName + ".blk.*.tmp"))
        {
            // A .tmp is a block whose download was cut off, so it is never reusable.
            try { File.Delete(f); } catch { }
        }
        // 承接上一轮续传：盘上完整的分块文件先算进度，不完整的删掉
        foreach (var f in Directory.GetFiles(dir!, destName + ".blk.*"))
        {
            if (long.TryParse(f.Substring(blkPrefix.Length), out var boff) && boff < total)
            {
                // Expected length comes from the current blockSize: with total 10 MB and 4 MB
                // blocks, offset 8388608 expects 2097152 bytes; other lengths or unparsable names
                // are deleted.
                var bend = Math.Min(boff + blockSize, total) - 1;
                var expect = bend - boff + 1;
                if (new FileInfo(f).Length == expect)
                    Interlocked.Add(ref doneBytes, expect);
                else
                    try { File.Delete(f); } catch { }
            }
            else
            {
                try { File.Delete(f); } catch { }
            }
        }
        // 磁盘空间预检
        if (total > 0)
        {
            var needFree = total - doneBytes;          // 还要拉的分块量
            // The margin is 64 MB × 10 = 640 MB, so a 5 GB file with 1 GB resumed needs 4 GB plus
            // 640 MB free.
            long requireFree = needFree + 64L * 1024 * 1024 * 10;  // 加 640MB 余量
            var root = Path.GetPathRoot(destPath);
            if (!string.IsNullOrEmpty(root))
            {
                long free = 0;
                // If DriveInfo fails, free stays 0 and the check is skipped rather than failing
                // the download.
                try { free = new DriveInfo(root).AvailableFreeSpace; } catch { }
                if (free > 0 && free < requireFree)
                    throw new IOException($"磁盘空间不足：{root} 剩余 {FormatBytes(free)}，下载还需要约 {FormatBytes(requireFree)}（镜像剩余 {FormatBytes(needFree)} + 640MB 余量）。请清理磁盘或更换下载目录后再试。");
            }
        }

        // 用于速度统计的采样点（每 300ms 一次，留 5 秒窗口）
        var sw = Stopwatch.StartNew();
        // Only the reporter task reads or writes this list.
        var samples = new List<(long ms, long bytes)>();    // (elapsedMs, doneBytes)
        // Linked to ct so an outside cancel stops workers, retry delays and the reporter together.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        async Task RunWorker()
        {
            while (true)
            {
                // Interlocked.Add returns the new value, so subtracting blockSize gives this
                // worker's own start; with 4 MB blocks the first two claims get 0 and 4194304, and
                // no offset is claimed twice.
                var start = Interlocked.Add(ref cursor, blockSize) - blockSize;
                if (start >= total) break;          // 全部块已分配完

                var end = Math.Min(start + blockSize, total) - 1;
                var blkFile = blkPrefix + start;
                // 盘上已完整的块（进度已在续传扫描时计入）直接跳过
                if (!File.Exists(blkFile) || new FileInfo(blkFile).Length != (end - start + 1))
                {
                    // Up to four attempts per block, waiting 500, 1000 and 1500 ms between them; a
                    // fourth failure or a non-transient error such as NotSupportedException
                    // escapes to Task.WhenAll.
                    var attempt = 1;
                    while (true)
                    {
                        try
                        {
                            // Returns only after the block passed its length check and was
                            // renamed, so doneBytes never counts partial data.
                            var got = await DownloadBlockAsync(url, start, end, blkFile, cts.Token);
                            Interlocked.Add(ref doneBytes, got);
                            break;      // 这块下好了，拿下一块
                        }
                        catch (Exception) when (cts.IsCancellationRequested) { throw new OperationCanceledException(cts.Token); }
                        catch (Exception ex) when (attempt < 4 && IsTransient(ex))
                        {
                            // 等 500ms·轮 后重试；取消时抛 OperationCanceledException
                            try { await Task.Delay(500 * attempt, cts.Token); }
                            catch (OperationCanceledException) { throw; }
                        }
                        attempt++;
                    }
                }
            }
        }

        // Workers beyond the number of blocks find cursor past total and exit at once.
        var tasks = Enumerable.Range(0, threads)
            .Select(_ => Task.Run(() => RunWorker(), cts.Token)).ToArray();

        var reportTask = Task.Run(async () =>
        {
            // Loops until every worker has finished; a cancel makes the delay throw, which ends
            // the task.
            while (!tasks.All(t => t.IsCompleted))
            {
                await Task.Delay(300, cts.Token);
                var bytes = Interlocked.Read(ref doneBytes);
                var now = sw.ElapsedMilliseconds;
                samples.Add((now, bytes));
                // 只保留最近 5 秒内的采样
                while (samples.Count > 2 && now - samples[0].ms > 5000) samples.RemoveAt(0);
                var (t0ms, t0b) = samples[0];
                var dt = (now - t0ms) / 1000.0;
                // On the first tick the only sample is both ends, so dt is 0 and speed is reported
                // as 0.
                double speed = dt > 0.2 ? (bytes - t0b) / dt : 0;
                if (speed < 0) speed = 0;
                progress?.Report(new DownloadProgress(total > 0 ? Math.Min(1.0, (double)bytes / total) : 0, bytes, total, speed));
            }
        }, cts.Token);

        var noRange = false;
        try
        {
            // WhenAll finishes only when every worker has, so the reporter then exits after its
            // current delay; other failures propagate with finished blocks left on disk for the
            // next call to resume.
            await Task.WhenAll(tasks);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception) when (cts.IsCancellationRequested) { throw new OperationCanceledException(cts.Token); }
        catch (NotSupportedException) { noRange = true; }
        finally { try { reportTask.Wait(TimeSpan.FromSeconds(1)); } catch { } }
        // 服务器不认 Range（分块请求回 200 整文件）→ 分块的进度汇报停下后改走单线程整文件下载
        if (noRange) return await DownloadSingleAsync(url, destPath, progress, ct);
        // 下载完成，进度拉满
        progress?.Report(new DownloadProgress(1.0, total, total, 0));

        // ===== 合并各块 → destPath =====
        // 合并阶段速度为 0；IsMerging 驱动界面显示"合并中"
        IsMerging = true;
        // Summed from the block files themselves, so the size check below reflects what was
        // actually written.
        long mergedBytes = 0;
        // 只合并正式块文件（*.blk.NNN），按块起点排序
        var blkFiles = Directory.GetFiles(dir!, destName + ".blk.*")
            .Where(f => !f.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase))
            .OrderBy(f => long.Parse(f.Substring(blkPrefix.Length)))
            .ToArray();
        // FileMode.Create truncates any existing destination; blocks are ordered by numeric offset
        // because text order would put "12582912" before "4194304".
        using (var outFs = new FileStream(destPath, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            foreach (var f in blkFiles)
            {
                using (var inFs = new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    await inFs.CopyToAsync(outFs);
                    mergedBytes += inFs.Length;
                }
                // Each block is deleted once copied, so disk use stays near the file size plus one
                // block.
                try { File.Delete(f); } catch { }
                // 合并阶段每块报一次进度
                progress?.Report(new DownloadProgress(total > 0 ? Math.Min(1.0, (double)mergedBytes / total) : 1.0, mergedBytes, total, 0));
            }
            await outFs.FlushAsync(ct);
        }

        // 校验合并后的大小
        IsMerging = false;
        // Any shortfall between the concatenated blocks and the probed length is reported instead
        // of returning a truncated file.
        if (total > 0 && mergedBytes != total)
            throw new IOException($"下载文件不完整：合并后 {mergedBytes} 字节 / 应为 {total} 字节。请点「刷新下载」续传剩余分块。");
        return true;
    }


    /// <summary>常规（单线程）下载 + 断点续传。</summary>
    private async Task<bool> DownloadSingleAsync(string url, string destPath, IProgress<DownloadProgress>? progress, CancellationToken ct)
    {
        var tempPath = destPath + ".part";
        // A leftover .part is resumed by requesting everything from its length onward.
        var existing = File.Exists(tempPath) ? new FileInfo(tempPath).Length : 0;

        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        if (existing > 0) req.Headers.Range = new RangeHeaderValue(existing, null);

        using var resp = await _client.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
        if (resp.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable)
        {
            // A 416 means the .part no longer fits the resource; it is deleted and the call
            // repeats without a Range header, which ends the recursion.
            File.Delete(tempPath); existing = 0;
            return await DownloadSingleAsync(url, destPath, progress, ct);
        }
        resp.EnsureSuccessStatusCode();

        // 服务器不支持 Range、返回 200 整文件时从头写
        if (resp.StatusCode != HttpStatusCode.PartialContent) existing = 0;
        // For a 206 the length is only the remainder: 300 MB on disk plus a 700 MB body gives
        // total 1000 MB, and an unknown length leaves total at existing.
        var contentLen = resp.Content.Headers.ContentLength;
        var total = existing + (contentLen ?? 0);
        long done = existing;

        var sw = Stopwatch.StartNew();
        long lastBytes = done;
        double lastSpeed = 0;

        // Append continues a resumed .part; a 200 response set existing to 0 above, so the file is
        // recreated.
        using (var fs = new FileStream(tempPath, existing > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None))
        using (var stream = await resp.Content.ReadAsStreamAsync())
        {
            var buffer = new byte[81920];   // 一次读 80 KB
            int n;
            while ((n = await stream.ReadAsync(buffer, 0, buffer.Length, ct)) > 0)
            {
                await fs.WriteAsync(buffer, 0, n, ct);
                done += n;
                // Speed is recomputed once per 300 ms or more and reported as the last full
                // window's value, so it is 0 until the first window closes.
                if (sw.ElapsedMilliseconds >= 300)
                {
                    lastSpeed = (done - lastBytes) / sw.Elapsed.TotalSeconds;
                    lastBytes = done;
                    sw.Restart();
                }
                progress?.Report(new DownloadProgress(
                    total > 0 ? Math.Min(1.0, (double)done / total) : 0,
                    done, total, lastSpeed));
            }
            await fs.FlushAsync(ct);
        }

        progress?.Report(new DownloadProgress(1.0, done, total, 0));
        // The rename is tried up to 20 times, 500 ms apart, while an IOException persists; on the
        // last try the IOException propagates to the caller.
        for (var i = 0; i < 20; i++)
        {
            try
            {
                if (File.Exists(destPath))
                    File.Delete(destPath);
                File.Move(tempPath, destPath);
                return true;
            }
            catch (IOException) when (i < 19)
            {
                await Task.Delay(500, ct);
            }
        }
        return false;
    }

    /// <summary>下载单个分块 Range，写到 blkFile。</summary>
    private async Task<long> DownloadBlockAsync(string url, long start, long end, string blkFile, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        // Both ends of the range are inclusive, matching want below.
        req.Headers.Range = new RangeHeaderValue(start, end);

        using var resp = await _client.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
        // Error statuses throw HttpRequestException, which IsTransient counts as retryable.
        resp.EnsureSuccessStatusCode();
        // 不读 200 的整文件响应体：抛出后由 DownloadAsync 改走单线程（不属于 IsTransient，不重试）
        if (resp.StatusCode != HttpStatusCode.PartialContent)
            throw new NotSupportedException("服务器不支持分块下载（Range）");

        var want = end - start + 1;
        // 块原子落盘：先写临时文件，长度校验通过后再换成正式块文件
        var blkTmp = blkFile + ".tmp";
        // Counts bytes written to the .tmp so the length check can reject a short body.
        long got = 0;
        // 保存 TickCount，比较时转回 int 以兼容计数回绕
        var lastTick = new long[] { Environment.TickCount };
        // 超过 20 秒没有收到数据就当连接停滞
        var idleFlag = new int[1];
        // Stops the watchdog once reading ends, whichever way it ends.
        var stopTimer = new CancellationTokenSource();
        try
        {
            // The watchdog wakes once per second and compares the time since the last received
            // chunk, or since the headers arrived, with the idle limit.
            var timerTask = Task.Run(async () =>
            {
                while (!stopTimer.IsCancellationRequested)
                {
                    try { await Task.Delay(1000, stopTimer.Token).ConfigureAwait(false); }
                    catch (OperationCanceledException) { break; }
                    // The stored tick is cast back to int so the difference wraps correctly in the
                    // default unchecked context: int.MaxValue − 1000 then int.MinValue + 19000
                    // gives 20001 ms.
                    if (Environment.TickCount - (int)Volatile.Read(ref lastTick[0]) > BlockIdleTimeoutMs)
                    {
                        // 主动挂断：Dispose resp 让正在进行的 ReadAsync 立刻抛异常
                        Volatile.Write(ref idleFlag[0], 1);
                        // After this the read fails or ends early; RunWorker's retry treats the
                        // resulting ObjectDisposedException, IOException or TimeoutException as
                        // transient.
                        try { resp.Dispose(); } catch { }
                        return;
                    }
                }
            });
            try
            {
                // Create truncates a .tmp left by an earlier attempt, so each retry rewrites the
                // block from its start.
                using (var fs = new FileStream(blkTmp, FileMode.Create, FileAccess.Write, FileShare.None))
                using (var stream = await resp.Content.ReadAsStreamAsync())
                {
                    var buffer = new byte[81920];   // 80 KB 读缓冲
                    int n;
                    while ((n = await stream.ReadAsync(buffer, 0, buffer.Length, ct)) > 0)
                    {
                        await fs.WriteAsync(buffer, 0, n, ct);
                        got += n;
                        Volatile.Write(ref lastTick[0], Environment.TickCount);
                    }
                    await fs.FlushAsync(ct);
                }
            }
            finally
            {
                // 保证计时器任务一定被取消并退出
                try { stopTimer.Cancel(); } catch { }
                // Waiting here lets the watchdog exit before stopTimer is disposed in the outer
                // finally.
                try { timerTask.Wait(TimeSpan.FromSeconds(2)); } catch { }
            }
            if (Volatile.Read(ref idleFlag[0]) == 1)
                throw new TimeoutException($"读取停滞：{BlockIdleTimeoutMs / 1000} 秒没有收到数据（{start}-{end}）");
            if (got != want)
            {
                try { File.Delete(blkTmp); } catch { }       // 清掉 .tmp，不能残留
                throw new IOException($"数据块不完整（{start}-{end}）：收到 {got} / 应为 {want}");
            }
            // Deleting first lets the move succeed, since the two-argument File.Move fails when
            // the target exists.
            if (File.Exists(blkFile)) File.Delete(blkFile);
            File.Move(blkTmp, blkFile);     // 换成正式块文件
            return got;
        }
        finally { stopTimer.Dispose(); }
    }

    /// <summary>
    /// Disposes the shared HttpClient; the instance cannot download afterwards.
    /// </summary>
    public void Dispose() => _client.Dispose();

    /// <summary>HEAD 探测响应体大小。状态码非成功时返回 null。</summary>
    public async Task<long?> ProbeLengthAsync(string url, CancellationToken ct = default)
    {
        using var req = new HttpRequestMessage(HttpMethod.Head, url);
        using var resp = await _client.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
        // A non-success status gives null, and a response without Content-Length also gives null,
        // which DownloadAsync treats as unknown size.
        if (!resp.IsSuccessStatusCode) return null;
        return resp.Content.Headers.ContentLength;
    }


    /// <summary>
    /// Used for the free-space message: 1610612736 gives "1.5 GB", and whole bytes have no
    /// decimals.
    /// </summary>
    private static string FormatBytes(long b)
    {
        string[] u = { "B", "KB", "MB", "GB", "TB" };
        double v = b; int i = 0;
        while (v >= 1024 && i < u.Length - 1) { v /= 1024; i++; }
        return v.ToString(i == 0 ? "0" : "0.0") + " " + u[i];
    }

}

/*
 * Runs Downloader against a real HttpListener on loopback. HEAD returns the length, and GET
 * answers Range requests with 206 while recording each start offset. Per-test flags make the
 * server fail HEAD, send one byte short, send slowly or ignore Range. The tests then check the
 * block layout, resuming from leftover blocks or a .part file, the single-stream fallbacks, retry
 * exhaustion and cancellation through the recorded offsets and the files left in a temp folder.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using ReinstallTool.Core;
using Xunit;

/// <summary>系统镜像下载：本机回环上的 HTTP 服务（HEAD 给长度，GET 按 Range 回 206）。</summary>
public sealed class DownloaderTests : IDisposable
{
    /// <summary>
    /// Data is 2 × Block + 12345 bytes, so a blocked download requests three ranges, at 0, Block
    /// and 2 × Block, and the last one is short.
    /// </summary>
    private const int Block = 4 * 1024 * 1024;   // 这个大小下 Downloader 的块大小
    /// <summary>
    /// The fixed seed gives the same bytes on every run.
    /// </summary>
    private static readonly byte[] Data = MakeData(2 * Block + 12345);

    private readonly HttpListener _listener = new HttpListener();
    private readonly string _url;
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "rt-dl-" + Guid.NewGuid().ToString("N"));
    private readonly string _dest;

    /// <summary>服务器收到的各 GET Range 起点。</summary>
    private readonly ConcurrentBag<long> _rangeStarts = new ConcurrentBag<long>();
    private bool _headFails;     // HEAD 回 405
    private bool _sendShort;     // 每个 Range 少发 1 字节
    private bool _slow;          // 分片慢慢发
    private bool _ignoreRange;   // 不认 Range：GET 一律回 200 整文件

    public DownloaderTests()
    {
        // Binding port 0 lets the OS pick a free loopback port, which is released again for
        // HttpListener to claim.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _url = "http://127.0.0.1:" + port + "/";
        _listener.Prefixes.Add(_url);
        _listener.Start();
        Task.Run(Serve);
        Directory.CreateDirectory(_dir);
        _dest = Path.Combine(_dir, "system.wim");
        // The listener prefix stays the root, and only the URL used by the tests gains the file
        // name.
        _url += "system.wim";
    }

    public void Dispose()
    {
        try { _listener.Close(); } catch { }
        try { Directory.Delete(_dir, true); } catch { }
    }

    private static byte[] MakeData(int n)
    {
        var b = new byte[n];
        new Random(7).NextBytes(b);
        return b;
    }

    private async Task Serve()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); } catch { return; }
            _ = Task.Run(() => Handle(ctx));
        }
    }

    private void Handle(HttpListenerContext ctx)
    {
        var resp = ctx.Response;
        try
        {
            if (ctx.Request.HttpMethod == "HEAD")
            {
                if (_headFails) resp.StatusCode = 405;
                else resp.ContentLength64 = Data.Length;
                resp.Close();
                return;
            }
            long start = 0, end = Data.Length - 1;
            // When Range is ignored, the server answers 200 with the whole body and records no
            // start offset.
            var range = _ignoreRange ? null : ctx.Request.Headers["Range"];
            if (range != null)
            {
                // Parses "bytes=a-b" or the open form "bytes=a-". An open or too-large end is
                // clamped to the last byte of the data.
                var parts = range.Substring("bytes=".Length).Split('-');
                start = long.Parse(parts[0]);
                if (parts[1].Length > 0) end = Math.Min(end, long.Parse(parts[1]));
                _rangeStarts.Add(start);
                resp.StatusCode = 206;
                resp.Headers["Content-Range"] = "bytes " + start + "-" + end + "/" + Data.Length;
            }
            // In short mode each ranged reply drops its last byte. Content-Length matches what is
            // sent, so the shortfall only shows against the range that was asked for.
            var count = (int)(end - start + 1) - (_sendShort && range != null ? 1 : 0);
            resp.ContentLength64 = count;
            // The body goes out in 64 KiB chunks, and slow mode pauses 50 ms after each one so
            // cancellation can land mid-transfer.
            for (int off = 0; off < count; off += 65536)
            {
                resp.OutputStream.Write(Data, (int)start + off, Math.Min(65536, count - off));
                if (_slow) Thread.Sleep(50);
            }
            resp.Close();
        }
        catch { try { resp.Abort(); } catch { } }
    }

    /// <summary>同步记录进度（Progress&lt;T&gt; 会乱序投递）。</summary>
    private sealed class Recorder : IProgress<DownloadProgress>
    {
        public readonly List<DownloadProgress> Reports = new List<DownloadProgress>();
        /// <summary>
        /// The lock guards the list against reports arriving from several threads at once.
        /// </summary>
        public void Report(DownloadProgress value) { lock (Reports) Reports.Add(value); }
    }

    /// <summary>
    /// Leftover block files are named after the destination plus ".blk." and the block's start
    /// offset.
    /// </summary>
    private string[] LeftBlocks() => Directory.GetFiles(_dir, "system.wim.blk.*");

    [Fact]
    public async Task Downloads_in_blocks_then_skips_a_complete_file()
    {
        using var dl = new Downloader();
        var rec = new Recorder();
        Assert.True(await dl.DownloadAsync(_url, _dest, rec, CancellationToken.None, 4));
        Assert.Equal(Data, File.ReadAllBytes(_dest));
        Assert.Empty(LeftBlocks());
        Assert.Equal(1.0, rec.Reports.Last().Fraction);
        Assert.False(dl.WasSkipped);
        Assert.Equal(new long[] { 0, Block, 2 * Block }, _rangeStarts.OrderBy(x => x));

        // A second run on a finished file is skipped and sends no new GET ranges, so the count
        // stays at three. Progress may be null.
        Assert.True(await dl.DownloadAsync(_url, _dest, null, CancellationToken.None, 4));
        Assert.True(dl.WasSkipped);
        Assert.Equal(3, _rangeStarts.Count);
    }

    [Fact]
    public async Task A_complete_block_left_on_disk_is_not_fetched_again()
    {
        // A full block left at offset Block is reused, and the 100-byte block at 0 is fetched
        // again, so only offsets 0 and 2 × Block reach the server.
        File.WriteAllBytes(_dest + ".blk." + Block, Data.Skip(Block).Take(Block).ToArray());
        File.WriteAllBytes(_dest + ".blk.0", new byte[100]);       // 不完整：应删掉重下
        using var dl = new Downloader();
        await dl.DownloadAsync(_url, _dest, null, CancellationToken.None, 4);
        Assert.Equal(Data, File.ReadAllBytes(_dest));
        Assert.Equal(new long[] { 0, 2 * Block }, _rangeStarts.OrderBy(x => x));
        Assert.Empty(LeftBlocks());
    }

    [Fact]
    public async Task Without_a_length_the_single_stream_resumes_its_part()
    {
        // With HEAD failing there is no length. The single stream resumes the existing 1000-byte
        // .part file from offset 1000 and removes it at the end.
        _headFails = true;
        File.WriteAllBytes(_dest + ".part", Data.Take(1000).ToArray());
        using var dl = new Downloader();
        var rec = new Recorder();
        Assert.True(await dl.DownloadAsync(_url, _dest, rec, CancellationToken.None, 1));
        Assert.Equal(Data, File.ReadAllBytes(_dest));
        Assert.False(File.Exists(_dest + ".part"));
        Assert.Equal(new long[] { 1000 }, _rangeStarts);
        Assert.Equal(1.0, rec.Reports.Last().Fraction);
    }

    [Fact]
    public async Task A_server_that_ignores_range_is_read_in_one_stream()
    {
        // When every GET returns 200 with the whole file, the download still completes and leaves
        // no block files.
        _ignoreRange = true;
        using var dl = new Downloader();
        Assert.True(await dl.DownloadAsync(_url, _dest, null, CancellationToken.None, 4));
        Assert.Equal(Data, File.ReadAllBytes(_dest));
        Assert.Empty(LeftBlocks());
    }

    [Fact]
    public async Task A_short_block_fails_after_its_retries()
    {
        _sendShort = true;
        using var dl = new Downloader();
        await Assert.ThrowsAsync<IOException>(() => dl.DownloadAsync(_url, _dest, null, CancellationToken.None, 1));
        // Offset 0 is requested four times before the IOException, and neither the destination nor
        // any .tmp file is left behind.
        Assert.Equal(4, _rangeStarts.Count(s => s == 0));
        Assert.False(File.Exists(_dest));
        Assert.Empty(Directory.GetFiles(_dir, "*.tmp"));
    }

    [Fact]
    public async Task Cancelling_stops_the_download()
    {
        _slow = true;
        using var dl = new Downloader();
        using var cts = new CancellationTokenSource();
        var rec = new Recorder();
        var run = dl.DownloadAsync(_url, _dest, rec, cts.Token, 4);
        while (_rangeStarts.Count == 0) await Task.Delay(20);
        cts.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => run);
        Assert.False(File.Exists(_dest));
    }
}

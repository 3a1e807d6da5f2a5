/*
 * An immutable progress snapshot that the downloader reports and the window turns into bar, speed
 * and time-left text. Remaining bytes are TotalBytes minus DoneBytes.
 */
namespace ReinstallTool.Core;

/// <summary>一次下载进度快照（Downloader 上报，界面读取）。</summary>
public sealed class DownloadProgress
{
    public DownloadProgress(double fraction, long doneBytes, long totalBytes, double bytesPerSecond)
    {
        Fraction = fraction;
        DoneBytes = doneBytes;
        TotalBytes = totalBytes;
        BytesPerSecond = bytesPerSecond;
    }

    /// <summary>完成比例（0.0–1.0）。</summary>
    public double Fraction { get; }
    public long DoneBytes { get; }
    public long TotalBytes { get; }
    /// <summary>当前速度（字节/秒），合并阶段为 0。</summary>
    public double BytesPerSecond { get; }
}

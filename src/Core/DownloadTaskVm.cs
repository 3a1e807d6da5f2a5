/*
 * Holds the on-screen state of one download task and raises PropertyChanged on every setter so
 * bound views refresh. Setting Status also re-announces RowStatus and CardBarVisible and
 * recomputes the refresh button, while PhaseKind re-announces CardBarVisible. The refresh button
 * works in three steps: a cancel callback is registered with SetCancelHandler, RequestRefresh
 * invokes it unless a cooldown started by BeginRefreshCooldown is still running, and an outside
 * timer calling TickRefreshUi counts the cooldown text down. Static helpers turn byte counts,
 * speeds and remaining time into display text.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace ReinstallTool.Core;

/// <summary>一条下载任务（系统镜像 / 补充依赖）在界面上的状态。</summary>
public sealed class DownloadTaskVm : INotifyPropertyChanged
{
    private double _progress;
    /// <summary>
    /// While this is null, RowStatus falls back to Status, and assigning null restores that
    /// fallback.
    /// </summary>
    private string  _rowStatus;    // 行内角标小字（为空时显示 Status）
    private double  _phasePct;     // 当前阶段进度 %
    private Action?  _cancelAttempt;   // 中断当前下载尝试的回调
    private bool     _refreshPending;

    public DownloadTaskVm(string name, string subText)
    {
        Name = name;
        SubText = subText;
    }

    public string Name { get; }
    public string SubText { get; }


    public double Progress
    {
        get => _progress;
        set { _progress = value; OnPropertyChanged(); }
    }

    /// <summary>当前阶段进度（0.0–1.0）。</summary>
    public double PhasePct
    {
        get => _phasePct;
        set { _phasePct = value; OnPropertyChanged(); }
    }

    /// <summary>阶段进度条可见性：合并 / 校验阶段以及补下中、校验中、合并中状态时隐藏。</summary>
    public bool CardBarVisible => _phaseKind is not ("merge" or "verify")
                                  && _status is not ("补下中" or "校验中" or "合并中");

    /// <summary>
    /// Null is stored as "" so the pattern test in CardBarVisible always sees a string.
    /// </summary>
    private string _phaseKind = "";   // "" / dl / merge / verify
    public string PhaseKind
    {
        get => _phaseKind;
        set { _phaseKind = value ?? ""; OnPropertyChanged(); OnPropertyChanged(nameof(CardBarVisible)); }
    }

    public string Status
    {
        get => _status;
        // RowStatus may come from _status and the bar and button both depend on the status text,
        // so all three are refreshed here too.
        set { _status = value; OnPropertyChanged(); OnPropertyChanged(nameof(RowStatus)); OnPropertyChanged(nameof(CardBarVisible)); UpdateRefreshUi(); }
    }
    private string _status = "等待中";

    public string RowStatus
    {
        get => _rowStatus ?? _status;
        set { _rowStatus = value; OnPropertyChanged(); }
    }
    public string SpeedText
    {
        get => _speedText;
        set { _speedText = value; OnPropertyChanged(); }
    }
    private string _speedText = "";

    // ===== 刷新下载 =====
    /// <summary>是否显示「刷新下载」按钮。</summary>
    public bool RefreshVisible { get => _refreshVisible; set { _refreshVisible = value; OnPropertyChanged(); UpdateRefreshUi(); } }
    private bool _refreshVisible;
    /// <summary>按钮可点击（下载中 + 不在冷却期）。</summary>
    public bool RefreshEnabled { get => _refreshEnabled; private set { _refreshEnabled = value; OnPropertyChanged(); } }
    private bool _refreshEnabled;
    /// <summary>按钮文字："刷新下载" / "刷新下载（19s）"。</summary>
    public string RefreshText { get => _refreshText; private set { _refreshText = value; OnPropertyChanged(); } }
    private string _refreshText = "刷新下载";
    /// <summary>
    /// DateTime.MinValue means no cooldown has been started, so CooldownActive is false.
    /// </summary>
    private DateTime _refreshReadyAt = DateTime.MinValue;   // 冷却结束时间点

    /// <summary>设置「中断当前尝试」的回调。</summary>
    internal void SetCancelHandler(Action handler) => _cancelAttempt = handler;

    /// <summary>是否有待处理的刷新请求。</summary>
    internal bool RefreshPending { get => _refreshPending; set => _refreshPending = value; }

    /// <summary>点击「刷新下载」：只发起中断请求，不更改状态本身。
    /// 返回 false = 这次没发出去（冷却中 / 未设置回调）。</summary>
    public bool RequestRefresh()
    {
        var act = _cancelAttempt;
        // Nothing is invoked when no handler is set or a cooldown runs, and this method does not
        // start a cooldown itself; callers do that through BeginRefreshCooldown.
        if (act is null || CooldownActive()) return false;
        act();
        return true;
    }

    public bool CooldownActive() => DateTime.Now < _refreshReadyAt;

    /// <summary>开始刷新冷却（秒）。</summary>
    public void BeginRefreshCooldown(int seconds)
    {
        _refreshReadyAt = DateTime.Now.AddSeconds(seconds);
        UpdateRefreshUi();
    }

    /// <summary>外部定时器调用：刷新倒计时显示；到时按钮恢复可点。</summary>
    public void TickRefreshUi() => UpdateRefreshUi();

    private void UpdateRefreshUi()
    {
        // Ceiling rounds partial seconds up, so 18.2 s left shows "（19s）", and the button
        // re-enables only once no time is left.
        var left = (int)Math.Ceiling((_refreshReadyAt - DateTime.Now).TotalSeconds);
        RefreshText    = left > 0 ? $"刷新下载（{left}s）" : "刷新下载";
        // The button needs all three: visible, cooldown over, and a status of exactly "下载中".
        RefreshEnabled = _refreshVisible && left <= 0 && _status == "下载中";
    }
    public string EtaText
    {
        get => _etaText;
        set { _etaText = value; OnPropertyChanged(); }
    }
    private string _etaText = "";

    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// CallerMemberName fills in the calling property's name when none is passed.
    /// </summary>
    private void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    /// <summary>
    /// Non-positive speed gives "", 524288 gives "512 KB/s", and 3145728 gives "3.0 MB/s".
    /// </summary>
    public static string FormatSpeed(double bytesPerSecond)
        => bytesPerSecond <= 0 ? "" :
           bytesPerSecond < 1_048_576 ? $"{bytesPerSecond / 1024:0} KB/s" :
           $"{bytesPerSecond / 1024 / 1024:0.0} MB/s";

    /// <summary>
    /// Thresholds are powers of 1024; 1572864 gives "1.5 MB", and 1536 gives "2 KB" because KB uses
    /// no decimals.
    /// </summary>
    public static string FormatBytes(long bytes)
        => bytes >= 1L << 30 ? $"{bytes / (double)(1L << 30):0.0} GB" :
           bytes >= 1L << 20 ? $"{bytes / (double)(1L << 20):0.0} MB" :
           bytes >= 1L << 10 ? $"{bytes / (double)(1L << 10):0} KB" :
           $"{bytes} B";

    /// <summary>按剩余字节数与速度估算剩余时间文案（取整显示）。</summary>
    public static string FormatEta(long remainingBytes, double bytesPerSecond, double scale = 1.0)
    {
        // Seconds are remaining bytes over speed times scale, rounded up, then coarsened: 23 s
        // becomes 25 s, 754 s becomes 13 minutes, and 3700 s becomes 62 minutes, shown as 1 小时 2
        // 分.
        if (remainingBytes <= 0 || bytesPerSecond <= 0 || scale <= 0) return "";
        var s = (long)Math.Ceiling(remainingBytes / bytesPerSecond * scale);
        if (s < 1) s = 1;
        if (s >= 600)
            s = (long)(Math.Round(s / 60.0) * 60);
        else if (s >= 60)
            s = (long)(Math.Round(s / 10.0) * 10);
        else if (s >= 20)
            s = (long)(Math.Round(s / 5.0) * 5);
        if (s >= 3600)
            return $"剩余约 {s / 3600} 小时 {s % 3600 / 60} 分";
        if (s >= 60)
            return $"剩余约 {s / 60} 分 {s % 60} 秒";
        return $"剩余约 {s} 秒";
    }
}

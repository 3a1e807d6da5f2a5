/*
 * Tests for the download card's VM. They cover the refresh handler and its cooldown, when the
 * refresh button and the progress bar show, how RowStatus falls back to Status, and how ETA, speed
 * and byte counts are worded at the band and unit bounds.
 */
using ReinstallTool.Core;
using Xunit;

/// <summary>下载卡片状态：「刷新下载」、进度条可见性、角标文字与速度 / 剩余时间文案。</summary>
public class DownloadTaskVmTests
{
    [Fact]
    public void Refresh_calls_the_handler_once_and_not_during_the_cooldown()
    {
        var vm = new DownloadTaskVm("系统镜像", "");
        // With no cancel handler set, a refresh request is refused. This is why OnRefresh clears
        // its pending flag when the request fails.
        Assert.False(vm.RequestRefresh());

        int calls = 0;
        vm.SetCancelHandler(() => calls++);
        Assert.True(vm.RequestRefresh());
        Assert.Equal(1, calls);

        vm.BeginRefreshCooldown(20);
        Assert.False(vm.RequestRefresh());
        Assert.Equal(1, calls);
    }

    [Fact]
    public void Refresh_is_enabled_only_while_visible_downloading_and_past_the_cooldown()
    {
        var vm = new DownloadTaskVm("系统镜像", "");
        vm.Status = "下载中";
        Assert.False(vm.RefreshEnabled);
        vm.RefreshVisible = true;
        Assert.True(vm.RefreshEnabled);
        Assert.Equal("刷新下载", vm.RefreshText);

        vm.Status = "合并中";
        Assert.False(vm.RefreshEnabled);
        vm.Status = "下载中";

        vm.BeginRefreshCooldown(20);
        Assert.False(vm.RefreshEnabled);
        Assert.Equal("刷新下载（20s）", vm.RefreshText);
        // A zero cooldown followed by one tick clears it, which is how the window's one-second
        // timer ends a real cooldown.
        vm.BeginRefreshCooldown(0);
        vm.TickRefreshUi();
        Assert.True(vm.RefreshEnabled);
        Assert.Equal("刷新下载", vm.RefreshText);
    }

    [Fact]
    public void Card_bar_hides_for_merge_and_verify_phases_and_statuses()
    {
        var vm = new DownloadTaskVm("系统镜像", "");
        Assert.True(vm.CardBarVisible);
        foreach (var kind in new[] { "merge", "verify" })
        {
            vm.PhaseKind = kind;
            Assert.False(vm.CardBarVisible);
        }
        vm.PhaseKind = "dl";
        Assert.True(vm.CardBarVisible);
        foreach (var status in new[] { "补下中", "校验中", "合并中" })
        {
            vm.Status = status;
            Assert.False(vm.CardBarVisible);
        }
        vm.Status = "下载中";
        Assert.True(vm.CardBarVisible);
    }

    [Fact]
    public void Row_status_falls_back_to_status_only_when_null()
    {
        var vm = new DownloadTaskVm("系统镜像", "") { Status = "下载中" };
        Assert.Equal("下载中", vm.RowStatus);
        vm.RowStatus = "正在腾空间";
        Assert.Equal("正在腾空间", vm.RowStatus);
        // An empty string is kept as is; only null falls back to Status.
        vm.RowStatus = "";
        Assert.Equal("", vm.RowStatus);
        vm.RowStatus = null;
        Assert.Equal("下载中", vm.RowStatus);
    }

    [Theory]
    [InlineData(512, "剩余约 8 分 30 秒")]     // 60–600 s：取整到 10 秒
    [InlineData(700, "剩余约 12 分 0 秒")]     // ≥ 600 s：取整到分钟
    [InlineData(19, "剩余约 19 秒")]           // < 20 s：精确秒数
    [InlineData(22, "剩余约 20 秒")]           // 20–60 s：取整到 5 秒
    [InlineData(3700, "剩余约 1 小时 2 分")]
    [InlineData(0, "")]
    public void Eta_rounds_by_band(long seconds, string text)
        => Assert.Equal(text, DownloadTaskVm.FormatEta(seconds * 1000, 1000));

    [Fact]
    public void Speed_and_bytes_switch_units_at_their_bounds()
    {
        Assert.Equal("", DownloadTaskVm.FormatSpeed(0));
        // 1,048,575 B/s is one byte short of 1 MiB and still shows in KB/s, rounded to 1024.
        // Exactly 1 MiB switches to MB with one decimal.
        Assert.Equal("1024 KB/s", DownloadTaskVm.FormatSpeed(1_048_575));
        Assert.Equal("1.0 MB/s", DownloadTaskVm.FormatSpeed(1_048_576));
        Assert.Equal("1023 B", DownloadTaskVm.FormatBytes(1023));
        Assert.Equal("1 KB", DownloadTaskVm.FormatBytes(1024));
        Assert.Equal("1.0 MB", DownloadTaskVm.FormatBytes(1L << 20));
        Assert.Equal("1.0 GB", DownloadTaskVm.FormatBytes(1L << 30));
    }
}

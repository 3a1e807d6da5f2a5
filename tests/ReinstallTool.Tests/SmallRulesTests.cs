/*
 * Tests for small helpers. They cover source masking, a relative-path helper, the work-root path
 * built from a drive letter, and the range of free drive letters. Each test calls a static helper
 * directly, with no setup.
 */
using System.IO;
using ReinstallTool.Core;
using Xunit;

/// <summary>来源脱敏、相对路径 polyfill、工作盘路径与盘符。</summary>
public class SmallRulesTests
{
    [Fact]
    public void Mask_replaces_the_two_servers_and_trims_the_rest()
    {
        Assert.Equal(SourceAlias.Guangzhou, SourceAlias.Mask("http://203.0.113.10/v56/pe.zip"));
        Assert.Equal(SourceAlias.HongKong, SourceAlias.Mask("http://203.0.113.20/v56/pe.zip"));
        // When both servers appear in one string, the Guangzhou alias wins even though the other
        // address comes first.
        Assert.Equal(SourceAlias.Guangzhou, SourceAlias.Mask("http://203.0.113.20/a 或 http://203.0.113.10/a"));
        // Other text is only trimmed of surrounding whitespace.
        Assert.Equal("本地文件 D:\\a.iso", SourceAlias.Mask("  本地文件 D:\\a.iso \n"));
        Assert.Equal("", SourceAlias.Mask(null));
        Assert.Equal("", SourceAlias.Mask("   "));
    }

    [Fact]
    public void Relative_path_of_a_file_below_its_base_or_on_another_host()
    {
        var root = Path.GetTempPath();
        var sep = Path.DirectorySeparatorChar;
        var baseDir = Path.Combine(root, "rt base");
        var file = Path.Combine(baseDir, "payload", "boot file.wim");
        Assert.Equal("payload" + sep + "boot file.wim", PathCompat.GetRelativePath(baseDir, file));
        // A trailing separator on the base gives the same result.
        Assert.Equal("payload" + sep + "boot file.wim", PathCompat.GetRelativePath(baseDir + sep, file));
        // 不在同一盘（网络共享）：原样返回目标路径
        Assert.Equal(@"\\srv\share\a.wim", PathCompat.GetRelativePath(baseDir, @"\\srv\share\a.wim"));
    }

    [Fact]
    public void Work_root_takes_any_form_of_a_drive_letter()
    {
        Assert.Equal("E:\\ReinstallTool", PartitionManager.WorkRootOn("E"));
        Assert.Equal("E:\\ReinstallTool", PartitionManager.WorkRootOn("E:"));
        Assert.Equal("E:\\ReinstallTool", PartitionManager.WorkRootOn("E:\\"));
    }

    [Fact]
    public void Free_drive_letter_is_never_a_b_or_c()
    {
        var c = PartitionManager.FindFreeDriveLetter();
        // Null is allowed when no letter is free.
        Assert.True(c == null || (c >= 'D' && c <= 'Z'), "got " + c);
    }
}

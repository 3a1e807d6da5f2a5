/*
 * Checks that UnattendBuilder.Build emits parseable unattend XML with the default command, an
 * autologon user matching the local account, and a caller's command escaped yet read back
 * unchanged.
 */
using System.Linq;
using System.Xml.Linq;
using ReinstallTool.Core;
using Xunit;

/// <summary>无人值守应答文件。</summary>
public class UnattendBuilderTests
{
    /// <summary>
    /// Elements live in this namespace, so unqualified names would match nothing and Single would
    /// throw.
    /// </summary>
    private static readonly XNamespace U = "urn:schemas-microsoft-com:unattend";

    [Fact]
    public void Builds_an_answer_file_with_the_default_command_and_a_matching_autologon_account()
    {
        var doc = XDocument.Parse(UnattendBuilder.Build());
        Assert.Equal(@"%SystemDrive%\TPSoft\AppManager.exe", doc.Descendants(U + "CommandLine").Single().Value);
        Assert.Equal(doc.Descendants(U + "LocalAccount").Single().Element(U + "Name").Value,
                     doc.Descendants(U + "AutoLogon").Single().Element(U + "Username").Value);
        // With ?., a missing LogonCount fails the comparison rather than throwing.
        Assert.Equal("1", doc.Descendants(U + "AutoLogon").Single().Element(U + "LogonCount")?.Value);
    }

    [Fact]
    public void Escapes_the_command()
    {
        const string cmd = "cmd /c \"a.exe\" <x> & b.exe";
        var xml = UnattendBuilder.Build(cmd);
        // Quotes, angle brackets and ampersand must appear entity-escaped in the raw text.
        Assert.Contains("cmd /c &quot;a.exe&quot; &lt;x&gt; &amp; b.exe", xml);
        Assert.Equal(cmd, XDocument.Parse(xml).Descendants(U + "CommandLine").Single().Value);
    }
}

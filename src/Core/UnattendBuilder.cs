/*
 * Builds a Windows Setup answer file as XML text, with only the first-logon command supplied by
 * the caller. The windowsPE pass sets Chinese language and locale, specialize sets a fixed
 * computer name and time zone, and oobeSystem hides setup screens, creates the local Administrator
 * account, runs the command at first logon and logs on automatically once. Each component is
 * declared for amd64 only. The text is returned to the caller and not written anywhere here.
 */
using System.Text;

namespace ReinstallTool.Core
{
    /// <summary>
    /// 生成无人值守应答文件：
    /// 跳过开机欢迎、建 Administrator 并自动登录一次，首次登录后自动拉起装机管家。
    /// 时区固定为北京时间（China Standard Time）。
    /// </summary>
    public static class UnattendBuilder
    {
        /// <summary>
        /// The default path keeps %SystemDrive% unexpanded; nothing here resolves it. A null
        /// argument throws in XmlEscape.
        /// </summary>
        public static string Build(string appManagerCommand = @"%SystemDrive%\TPSoft\AppManager.exe")
        {
            // Escaping stops &, <, > and quotes from breaking the XML: "a & b" → "a &amp; b".
            string cmd = XmlEscape(appManagerCommand);

            var sb = new StringBuilder();
            // The declaration says utf-8 and the Description text is Chinese, so whoever saves
            // this string must encode it as UTF-8.
            sb.AppendLine(@"<?xml version=""1.0"" encoding=""utf-8""?>");
            sb.AppendLine(@"<unattend xmlns=""urn:schemas-microsoft-com:unattend"">");
            sb.AppendLine(@"  <settings pass=""windowsPE"">");
            // The wcm namespace is declared on each component element that needs it, because the
            // wcm:action attributes inside are only valid under that prefix.
            sb.AppendLine(@"    <component name=""Microsoft-Windows-International-Core-WinPE"" processorArchitecture=""amd64"" publicKeyToken=""31bf3856ad364e35"" language=""neutral"" versionScope=""nonSxS"" xmlns:wcm=""http://schemas.microsoft.com/WMIConfig/2002/State"">");
            sb.AppendLine(@"      <SetupUILanguage><UILanguage>zh-CN</UILanguage></SetupUILanguage>");
            sb.AppendLine(@"      <InputLocale>zh-CN</InputLocale>");
            sb.AppendLine(@"      <SystemLocale>zh-CN</SystemLocale>");
            sb.AppendLine(@"      <UILanguage>zh-CN</UILanguage>");
            sb.AppendLine(@"      <UserLocale>zh-CN</UserLocale>");
            sb.AppendLine(@"    </component>");
            sb.AppendLine(@"  </settings>");
            sb.AppendLine(@"  <settings pass=""specialize"">");
            sb.AppendLine(@"    <component name=""Microsoft-Windows-Shell-Setup"" processorArchitecture=""amd64"" publicKeyToken=""31bf3856ad364e35"" language=""neutral"" versionScope=""nonSxS"" xmlns:wcm=""http://schemas.microsoft.com/WMIConfig/2002/State"">");
            // Every install gets this same computer name.
            sb.AppendLine(@"      <ComputerName>DESKTOP-REINSTALL</ComputerName>");
            sb.AppendLine(@"      <TimeZone>China Standard Time</TimeZone>");
            sb.AppendLine(@"    </component>");
            sb.AppendLine(@"  </settings>");
            sb.AppendLine(@"  <settings pass=""oobeSystem"">");
            sb.AppendLine(@"    <component name=""Microsoft-Windows-Shell-Setup"" processorArchitecture=""amd64"" publicKeyToken=""31bf3856ad364e35"" language=""neutral"" versionScope=""nonSxS"" xmlns:wcm=""http://schemas.microsoft.com/WMIConfig/2002/State"">");
            sb.AppendLine(@"      <OOBE>");
            sb.AppendLine(@"        <HideEULAPage>true</HideEULAPage>");
            sb.AppendLine(@"        <HideLocalAccountScreen>true</HideLocalAccountScreen>");
            sb.AppendLine(@"        <HideOnlineAccountScreens>true</HideOnlineAccountScreens>");
            sb.AppendLine(@"        <HideWirelessSetupInOOBE>true</HideWirelessSetupInOOBE>");
            sb.AppendLine(@"        <ProtectYourPC>3</ProtectYourPC>");
            sb.AppendLine(@"      </OOBE>");
            // 先建账户，后面的首次登录命令和自动登录都用这个 Administrator。
            sb.AppendLine(@"      <UserAccounts>");
            sb.AppendLine(@"        <LocalAccounts>");
            // wcm:action="add" appends this account, and its Name must match the AutoLogon
            // Username below.
            sb.AppendLine(@"          <LocalAccount wcm:action=""add"">");
            // Stored as plain text, and it must equal the AutoLogon password below, or automatic
            // logon cannot sign in.
            sb.AppendLine(@"            <Password><Value>admin</Value><PlainText>true</PlainText></Password>");
            sb.AppendLine(@"            <DisplayName>Administrator</DisplayName>");
            sb.AppendLine(@"            <Group>Administrators</Group>");
            sb.AppendLine(@"            <Name>Administrator</Name>");
            sb.AppendLine(@"          </LocalAccount>");
            sb.AppendLine(@"        </LocalAccounts>");
            sb.AppendLine(@"      </UserAccounts>");
            sb.AppendLine(@"      <FirstLogonCommands>");
            sb.AppendLine(@"        <SynchronousCommand wcm:action=""add"">");
            // This is the only first-logon command, so Order 1 is its position.
            sb.AppendLine(@"          <Order>1</Order>");
            sb.AppendLine(@"          <Description>启动装机管家</Description>");
            sb.AppendLine(@"          <CommandLine>" + cmd + @"</CommandLine>");
            sb.AppendLine(@"        </SynchronousCommand>");
            sb.AppendLine(@"      </FirstLogonCommands>");
            // 自动登录；账户由上面的 UserAccounts 建立。
            sb.AppendLine(@"      <AutoLogon>");
            // Must stay identical to the account password set in LocalAccounts above.
            sb.AppendLine(@"        <Password><Value>admin</Value><PlainText>true</PlainText></Password>");
            sb.AppendLine(@"        <Enabled>true</Enabled>");
            // 只自动登录一次：就是运行上面首次登录命令的那一次
            sb.AppendLine(@"        <LogonCount>1</LogonCount>");
            sb.AppendLine(@"        <Username>Administrator</Username>");
            sb.AppendLine(@"      </AutoLogon>");
            sb.AppendLine(@"    </component>");
            sb.AppendLine(@"  </settings>");
            sb.AppendLine(@"</unattend>");
            return sb.ToString();
        }

        /// <summary>
        /// &amp; is replaced first so the entities added later are not escaped again: "&lt;"
        /// becomes "&amp;lt;", not "&amp;amp;lt;".
        /// </summary>
        private static string XmlEscape(string s)
        {
            return s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");
        }
    }
}

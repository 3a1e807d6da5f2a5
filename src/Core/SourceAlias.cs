/*
 * Swaps download sources containing either of two server addresses for a short provider label
 * shown in the interface, and returns other sources trimmed.
 */
using System;

namespace ReinstallTool.Core
{
    /// <summary>
    /// 把下载来源里的服务器地址换成服务商简称，给界面显示用。
    /// </summary>
    public static class SourceAlias
    {
        public const string Guangzhou = "腾讯";
        public const string HongKong = "阿里";

        /// <summary>
        /// 给界面看之前先调这个。包含上面两个服务器 IP 的来源会被换成对应的简称，其余去掉首尾空白后返回。
        /// 空串或只有空白时返回空串。
        /// </summary>
        public static string Mask(string source)
        {
            if (string.IsNullOrWhiteSpace(source)) return "";
            string s = source.Trim();
            // The match is a substring test, so the address anywhere in a URL or host:port string
            // matches, and the first check wins if both appear.
            if (s.Contains("203.0.113.10")) return Guangzhou;
            if (s.Contains("203.0.113.20")) return HongKong;
            return s;
        }
    }
}

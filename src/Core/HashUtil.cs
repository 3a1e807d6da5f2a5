/*
 * Hashes a file on a thread-pool thread, so that the caller can compare the result with a manifest
 * checksum without blocking the UI.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace ReinstallTool.Core;

/// <summary>文件哈希：组件下载 / 本地复制后与清单的 sha256 比对。</summary>
public static class HashUtil
{
    /// <summary>文件的 SHA-256（64 位小写十六进制），在后台线程读取。</summary>
    public static Task<string> ComputeSha256Async(string path) => Task.Run(() =>
    {
        using var sha = SHA256.Create();
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // BitConverter gives uppercase pairs joined by dashes. Removing the dashes and lowercasing
        // turns the 32-byte digest into 64 lowercase hex characters.
        return BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
    });
}

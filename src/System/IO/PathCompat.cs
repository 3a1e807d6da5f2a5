/*
 * Computes a relative path on a framework that lacks Path.GetRelativePath, by turning both paths
 * into URIs and letting Uri.MakeRelativeUri work out the difference.
 */
using System;

namespace System.IO
{
    /// <summary>
    /// .NET Framework 4.6.2 下 Path.GetRelativePath 的 polyfill。
    /// 必须放在 System.IO 命名空间，便于按全限定名调用。
    /// </summary>
    public static class PathCompat
    {
        /// <summary>
        /// For example, relativeTo "C:\a" and path "C:\a\b\c.txt" give "b\c.txt". Both arguments
        /// must be absolute paths, since new Uri throws on relative ones.
        /// </summary>
        public static string GetRelativePath(string relativeTo, string path)
        {
            Uri baseUri = new Uri(AppendSep(relativeTo));
            Uri fullUri = new Uri(path);
            Uri relUri = baseUri.MakeRelativeUri(fullUri);
            // 目标不在同一盘（如另一主机的共享）时 MakeRelativeUri 给回绝对 URI：与框架方法一样返回目标路径
            if (relUri.IsAbsoluteUri) return path;
            // MakeRelativeUri percent-escapes characters such as spaces, and UnescapeDataString
            // turns them back into plain characters.
            string rel = Uri.UnescapeDataString(relUri.ToString().Replace('/', Path.DirectorySeparatorChar));
            // Identical paths produce an empty relative URI, which is returned as ".".
            return rel.Length == 0 ? "." : rel;
        }

        /// <summary>
        /// Without the trailing separator, the last segment of the base would be treated as a file
        /// name, so "C:\a" against "C:\a\b" would give "a\b" instead of "b".
        /// </summary>
        private static string AppendSep(string p) => string.IsNullOrEmpty(p) ? Path.DirectorySeparatorChar.ToString() : p.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.OrdinalIgnoreCase) ? p : p + Path.DirectorySeparatorChar;
    }
}

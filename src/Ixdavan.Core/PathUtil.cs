/*
 * Checks relative paths and whether a path stays under a base directory. Segments splits a path
 * and rejects rooted, empty, '..' or bad-character input. Normalize and Join are rebuilt from
 * those parts, so they throw LauncherException on the same input. IsInside compares full paths by
 * prefix, then walks up the directories of the checked path and follows any links.
 */
using System;
using System.IO;

namespace Ixdavan.Core;

public static partial class PathUtil
{
    /// <summary>
    /// Both separators become '/', so "a\\.\\b" gives "a/b".
    /// </summary>
    public static string Normalize(string a) => string.Join('/', Segments(a));
    /// <summary>
    /// b is checked part by part first, so a rooted or '..' b throws instead of replacing or
    /// escaping a.
    /// </summary>
    public static string Join(string a, string b) => Path.Combine([a, ..Segments(b)]);

    public static bool IsInside(string a, string b)
    {
        // The trailing separator stops a sibling such as "C:\\game2" from matching the prefix
        // "C:\\game".
        var parent = Path.TrimEndingDirectorySeparator(Path.GetFullPath(a)) + Path.DirectorySeparatorChar;
        var c = Path.GetFullPath(b);
        if (!c.StartsWith(parent, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        // The walk starts at b's directory and climbs up to a itself, which is parent's length
        // minus the separator. Any existing link whose final target lies outside a makes the
        // result false.
        for (var dir = new DirectoryInfo(Path.GetDirectoryName(c)!);
             dir is not null && dir.FullName.Length >= parent.Length - 1;
             dir = dir.Parent)
        {
            // Directories that do not exist and plain directories are skipped; only links can
            // redirect the path.
            if (!dir.Exists || dir.LinkTarget is null)
            {
                continue;
            }
            var target = dir.ResolveLinkTarget(true)?.FullName;
            if (target is null || !(target + Path.DirectorySeparatorChar).StartsWith(parent, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
        }
        return true;
    }
}

public static partial class PathUtil
{
    static readonly char[] BadChars = ['<', '>', ':', '"', '|', '?', '*'];

    /// <summary>
    /// The parts of a relative path, split on both separators, with empty and "." parts dropped.
    /// </summary>
    public static string[] Segments(string path)
    {
        // Rooted input, including a drive-relative path on Windows, is refused before splitting.
        if (path.StartsWith('/') || path.StartsWith('\\') || Path.IsPathRooted(path))
            throw new LauncherException("Недопустимый путь: " + path);
        var parts = path.Split('/', '\\').Where(p => p.Length > 0 && p != ".").ToArray();
        // A path made only of separators and dots yields no parts and throws.
        if (parts.Length == 0 || parts.Any(p => p == ".." || p.IndexOfAny(BadChars) >= 0 || p.Any(char.IsControl)))
            throw new LauncherException("Недопустимый путь: " + path);
        return parts;
    }
}

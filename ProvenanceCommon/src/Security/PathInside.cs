namespace Provenance.Common.Security;

/// <summary>Lexical containment: whether a name points inside a root's tree. Nothing here
/// touches the disk.</summary>
public static class PathInside
{
    /// <summary>The path a relative, "/"-separated name asks for, or null if that's empty,
    /// rooted, names a drive, or has an empty, "." or ".." part anywhere along the way.</summary>
    public static string? Resolve(string root, string relative)
    {
        // Separators are normalised first, so the split below sees one form. For example, "a/../b"
        // splits into "a", ".." and "b" and is refused.
        var name = relative.Replace('/', '\\');
        // Splitting on the separator also catches doubled separators ("a\\b" with an empty part)
        // and trailing ones.
        if (name.Length is 0 || Path.IsPathRooted(name) || name.Contains(':') ||
            name.Contains('\0') || name.Split('\\').Any(part => part is "" or "." or ".."))
            return null;

        // Even a name that passes these checks is still held to the root by Collapse.
        return Collapse(root, name);
    }

    /// <summary>Rooted or lexically above <paramref name="root"/> names give null.</summary>
    public static string? Collapse(string root, string relative)
    {
        // A ':' is refused, which covers drive forms and stream names such as "a:b".
        if (relative.Length is 0 || Path.IsPathRooted(relative) ||
            relative.Contains(':') || relative.Contains('\0'))
            return null;

        try
        {
            var top = Top(root);
            // GetFullPath collapses ".." lexically. With root C:\data, "x\..\..\y" becomes C:\y,
            // which is not below C:\data\, so the result is null.
            var full = Path.GetFullPath(top + relative.Replace('/', '\\'));
            // Only paths strictly inside the root pass; the root itself gives null.
            return Below(top, full) ? full : null;
        }
        catch (Exception e)
            when (e is ArgumentException or NotSupportedException or PathTooLongException) { return null; }
    }

    /// <summary>
    /// Strictly below: the root itself is false.
    /// </summary>
    public static bool IsUnder(string root, string path) => Below(Top(root), Full(path));

    /// <summary>Whether <paramref name="path"/> is <paramref name="root"/> itself or anywhere
    /// under it.</summary>
    public static bool Contains(string root, string path)
    {
        var top = Top(root);
        var full = Full(path);
        // Full strips the trailing separator, so the root is compared in that form too.
        return string.Equals(full, Path.TrimEndingDirectorySeparator(top), StringComparison.OrdinalIgnoreCase) ||
               Below(top, full);
    }

    /// <summary>Whether either one is inside the other, or they're the same.</summary>
    public static bool Overlaps(string a, string b) => Contains(a, b) || Contains(b, a);

    /// <summary>
    /// Top ends in a separator, so C:\data\ matches C:\data\x but never C:\database.
    /// </summary>
    private static bool Below(string top, string full) =>
        full.StartsWith(top, StringComparison.OrdinalIgnoreCase) && full.Length > top.Length;

    public static bool Same(string a, string b) =>
        string.Equals(Full(a), Full(b), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Trimmed, so "C:\a\" and "C:\a" compare equal.
    /// </summary>
    private static string Full(string path) => Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));

    private static string Top(string root)
    {
        var top = Path.GetFullPath(root);
        // "C:\" already ends in a separator and is not given a second one.
        return Path.EndsInDirectorySeparator(top) ? top : top + Path.DirectorySeparatorChar;
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using Provenance.Common.IO;
using Provenance.Common.Win32;

namespace Provenance.Common.Security;

/// <summary>
/// Whether something on disk is a junction or symlink instead of a plain file or folder.
/// </summary>
public static class LinkCheck
{
    /// <summary>
    /// Only junction and symlink tags count. Other reparse points aren't treated as redirects.
    /// </summary>
    private const uint MountPoint = 0xA0000003, Symlink = 0xA000000C;

    /// <summary>Whether attributes and a reparse tag say the entry is a junction or a symlink.</summary>
    public static bool IsRedirect(uint attributes, uint reparseTag) =>
        ((FileAttributes)attributes).HasFlag(FileAttributes.ReparsePoint) &&
        (reparseTag == MountPoint || reparseTag == Symlink);

    /// <returns>True if <paramref name="path"/> is a junction or a symlink. A drive's root and a path that can't be found are not.</returns>
    public static bool IsRedirect(string path)
    {
        string full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        string? drive = Path.GetPathRoot(full);
        // A drive's root is never reported as a redirect.
        if (drive is not null && Path.TrimEndingDirectorySeparator(drive) == full) return false;
        // FindFirstFileW reports the entry itself, including its reparse tag, without following
        // it.
        IntPtr search = Kernel32.FindFirstFileW(FileHandles.LongPath(full), out FindData data);
        // An invalid search handle means nothing was found, which counts as not a redirect.
        if (search == new IntPtr(-1)) return false;
        Kernel32.FindClose(search);
        return IsRedirect(data.Attributes, data.ReparseTag);
    }

    /// <summary>
    /// Throws if anything in <paramref name="paths"/> is a junction or a symlink.
    /// </summary>
    public static void Refuse(params IEnumerable<string> paths)
    {
        // This stops at the first link found.
        foreach (string p in paths)
            if (IsRedirect(p)) throw FolderPins.LinkError(p);
    }
}

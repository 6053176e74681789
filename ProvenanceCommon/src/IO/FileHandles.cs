using System;
using Microsoft.Win32.SafeHandles;
using Provenance.Common.Win32;

namespace Provenance.Common.IO;

/// <summary>
/// Opening handles for handle-based checks: access and share flags, and opening a link itself with
/// backup semantics rather than following it, so a link is reported as one and never followed.
/// </summary>
internal static class FileHandles
{
    internal const uint ListDirectory = 0x0001;
    internal const uint ReadAttributes = 0x0080;
    internal const uint WriteAttributes = 0x0100;
    internal const uint Delete = 0x00010000;
    internal const uint ReadControl = 0x00020000;
    internal const uint WriteDac = 0x00040000;
    internal const uint WriteOwner = 0x00080000;
    internal const uint Synchronize = 0x00100000;
    internal const uint GenericRead = 0x80000000;
    internal const uint ShareRead = 0x1;
    internal const uint ShareWrite = 0x2;
    internal const uint ShareDelete = 0x4;
    internal const uint ShareReadWrite = ShareRead | ShareWrite;
    internal const uint ShareAll = ShareRead | ShareWrite | ShareDelete;
    internal const uint BackupSemantics = 0x02000000;
    internal const uint OpenReparsePoint = 0x00200000;
    /// <summary>
    /// OpenReparsePoint opens the link rather than its target. BackupSemantics lets a folder be
    /// opened as well as a file.
    /// </summary>
    internal const uint LinkItself = OpenReparsePoint | BackupSemantics;

    /// <summary>
    /// Never creates anything; a missing name fails.
    /// </summary>
    private const uint OpenExisting = 3;

    /// <summary>
    /// Failure comes back as an invalid handle, not an exception; callers check IsInvalid and read
    /// the last error.
    /// </summary>
    internal static SafeFileHandle Open(string path, uint access, uint share, uint flags) =>
        Kernel32.CreateFileW(path, access, share, IntPtr.Zero, OpenExisting, flags, IntPtr.Zero);

    /// <summary>
    /// A long path fails without the long-path form, so one of 248 characters or more gets the
    /// <c>\\?\</c> prefix (or <c>\\?\UNC\</c> for a share).
    /// </summary>
    internal static string LongPath(string full)
    {
        // Paths already in the \\?\ or \\.\ form are returned unchanged.
        if (full.Length < 248 ||
            full.StartsWith(@"\\?\", StringComparison.Ordinal) ||
            full.StartsWith(@"\\.\", StringComparison.Ordinal))
        {
            return full;
        }

        // "\\server\share\x" becomes "\\?\UNC\server\share\x": the two leading backslashes are
        // dropped.
        return full.StartsWith(@"\\", StringComparison.Ordinal)
            ? @"\\?\UNC\" + full[2..]
            : @"\\?\" + full;
    }

    internal static SafeFileHandle OpenLinkItself(string path, uint access, uint share) =>
        Open(path, access, share, LinkItself);

    internal static bool TryInfo(SafeFileHandle h, out ByHandleFileInformation info) =>
        Kernel32.GetFileInformationByHandle(h, out info);

    internal static string? FinalPath(SafeFileHandle h, bool allowUnc)
    {
        // Tries 1024 characters first. A result at or above the buffer length is the size needed,
        // so one retry uses that size.
        var buf = new char[1024];
        var n = Kernel32.GetFinalPathNameByHandleW(h, buf, buf.Length, 0);
        if (n >= buf.Length)
        {
            buf = new char[n];
            n = Kernel32.GetFinalPathNameByHandleW(h, buf, buf.Length, 0);
        }
        // 0 is failure. A path still too long after the retry returns null.
        if (n <= 0 || n >= buf.Length)
        {
            return null;
        }
        var s = new string(buf, 0, n);
        if (s.StartsWith(@"\\?\UNC\", StringComparison.OrdinalIgnoreCase))
        {
            // s[8..] drops "\\?\UNC\", so "\\?\UNC\server\share" becomes "\\server\share". Without
            // allowUnc a share yields null.
            return allowUnc ? @"\\" + s[8..] : null;
        }
        // Drops the four-character "\\?\" prefix.
        return s.StartsWith(@"\\?\", StringComparison.Ordinal) ? s[4..] : s;
    }
}

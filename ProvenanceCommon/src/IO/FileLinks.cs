using System;
using System.IO;
using Microsoft.Win32.SafeHandles;
using Provenance.Common.Win32;

namespace Provenance.Common.IO;

/// <summary>
/// On-disk names on the file: the link count, read off the handle of the name that was reached.
/// </summary>
/// <remarks>
/// The count separates a file that shares its bytes with another name through a hard link from one
/// that has a single name. Read off the handle rather than the path, so the answer is about the
/// same name that was opened.
/// </remarks>
public static class FileLinks
{
    /// <summary>
    /// How many names the file has, counted at the name given; null when the name isn't there.
    /// </summary>
    public static int? Count(string path)
    {
        // Only ReadAttributes with every share flag, so the open gets in no one's way. A symlink
        // reports its own count, not its target's.
        using var handle = FileHandles.OpenLinkItself(
            path,
            FileHandles.ReadAttributes,
            FileHandles.ShareAll);

        if (handle.IsInvalid)
        {
            // Read straight away, before another call can replace the last error.
            var error = System.Runtime.InteropServices.Marshal.GetLastPInvokeError();

            // not there: nothing to count
            if (error is 2 or 3)
            {
                // 2 is file not found and 3 is path not found.
                return null;
            }

            // every other refusal means the file is there but could not be opened
            throw new IOException($"{path} cannot be opened to count its names (Win32 error {error}).", error);
        }

        // The handle is disposed once the count is read.
        return Count(handle);
    }

    /// <summary>
    /// The link count of the file the handle is open on.
    /// </summary>
    public static int Count(SafeFileHandle handle) =>
        FileHandles.TryInfo(handle, out var info)
            ? (int)info.NumberOfLinks
            : throw new IOException(
                $"The file's names cannot be counted (Win32 error {System.Runtime.InteropServices.Marshal.GetLastPInvokeError()}).");

    /// <summary>
    /// Whether the file or folder at the path is a reparse point; false when it isn't there.
    /// </summary>
    public static bool IsLink(string path)
    {
        try
        {
            // Other errors, such as denied access, propagate.
            return File.GetAttributes(path).HasFlag(FileAttributes.ReparsePoint);
        }
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
        {
            return false;
        }
    }
}

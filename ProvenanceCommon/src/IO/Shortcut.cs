using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;
using Provenance.Common.Win32;

namespace Provenance.Common.IO;

/// <summary>
/// A Windows shortcut (<c>.lnk</c>), written and read through <c>IShellLinkW</c>.
/// </summary>
internal static class Shortcut
{
    /// <summary>
    /// STGM_READ.
    /// </summary>
    private const int StgmRead = 0;

    public static void Create(string lnk, string target, string args, string description, string workDir)
    {
        // The link cannot be saved into a folder that does not exist yet.
        Directory.CreateDirectory(Path.GetDirectoryName(lnk)!);

        var link = (IShellLinkW)new ShellLink();
        try
        {
            link.SetPath(target);

            // Empty strings are skipped, so those fields stay unset.
            if (args.Length > 0)
            {
                link.SetArguments(args);
            }

            if (description.Length > 0)
            {
                link.SetDescription(description);
            }

            if (workDir.Length > 0)
            {
                link.SetWorkingDirectory(workDir);
            }

            // fRemember: the saved file becomes the link's current file
            ((IPersistFile)link).Save(lnk, true);
        }
        finally
        {
            // Released on failure as well.
            Marshal.ReleaseComObject(link);
        }
    }

    /// <summary>
    /// Returns the link target if the .lnk can be loaded and names a fully qualified path; null otherwise.
    /// </summary>
    internal static string? TargetOf(string lnk)
    {
        // Declared outside the try so the finally can release whatever was created.
        IShellLinkW? link = null;
        try
        {
            link = (IShellLinkW)new ShellLink();
            ((IPersistFile)link).Load(lnk, StgmRead);
            var sb = new StringBuilder(260);
            // Flags 0 and no find data: the target as the link stores it.
            link.GetPath(sb, sb.Capacity, IntPtr.Zero, 0);
            var path = sb.ToString();
            // An empty or relative target yields null.
            return Path.IsPathFullyQualified(path) ? path : null;
        }
        catch (Exception ex) when (ex is COMException or IOException or UnauthorizedAccessException
                                       or ArgumentException or InvalidCastException)
        {
            // A half-written or unreadable link answers nothing
            return null;
        }
        finally
        {
            if (link is not null)
            {
                Marshal.ReleaseComObject(link);
            }
        }
    }
}

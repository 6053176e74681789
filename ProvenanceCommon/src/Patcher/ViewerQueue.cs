using Provenance.Common.Win32;

using Provenance.Common.IO;
using Provenance.Common.PolFormat;
using Provenance.Common.Security;

namespace Provenance.Common.Patcher;

/// <summary>The PlayOnline Viewer's hand-off for work it cannot do while a pol.exe has a com file open.</summary>
public static class ViewerQueue
{
    /// <summary>The folder whose files pol.exe locks.</summary>
    public const string LiveFolder = "viewer/com/";

    /// <summary>Where fresh copies of those files wait until they can be put in place.</summary>
    public const string BootCopyFolder = "patchfiles/PlayOnlineViewer/viewer/com/";

    internal static bool Queue(string viewerDir, string target)
        => Kernel32.WritePrivateProfileStringA("Rename", target, target + ".tmp2", Path.Combine(viewerDir, "patch.ini"));

    /// <summary>Moves files a previous session left in patch.ini's Rename section onto the game files they belong to, then puts the staged copies in place.</summary>
    public static void ApplyQueued(string viewerDir)
    {
        var ini = Path.Combine(viewerDir, "patch.ini");
        if (File.Exists(ini))
        {
            var done = new List<(string Tmp, string Dest)>();
            foreach (var entry in RenameSection(ini))
            {
                var eq = entry.IndexOf('=');
                // Entries with no key are skipped.
                if (eq <= 0) continue;
                var dest = entry[..eq].Trim();
                var tmp = entry[(eq + 1)..].Trim();
                // Every entry is validated before any copy, so one bad path throws with nothing
                // changed.
                if (!PathInside.IsUnder(viewerDir, dest) || !PathInside.IsUnder(viewerDir, tmp))
                    throw new InvalidDataException($"patch.ini names a file outside the PlayOnline Viewer folder: {dest}");
                // Entries whose temporary file is gone are dropped.
                if (File.Exists(tmp)) done.Add((tmp, dest));
            }
            foreach (var (tmp, dest) in done)
            {
                // File.Copy cannot overwrite a read-only file.
                AtomicFile.ClearReadOnly(dest);
                File.Copy(tmp, dest, true);
            }
            // Temporary files are deleted only after every copy has succeeded, so a failure leaves
            // them for the next run.
            foreach (var (tmp, _) in done) AtomicFile.DeleteReadOnly(tmp);
            AtomicFile.ClearReadOnly(Path.Combine(viewerDir, "patch.bak"));
            // A copy is kept as patch.bak. Deleting patch.ini is what ends QueuedWorkPending for
            // renames.
            File.Copy(ini, Path.Combine(viewerDir, "patch.bak"), true);
            AtomicFile.DeleteReadOnly(ini);
        }

        foreach (var (fresh, live) in BootCopies(viewerDir))
        {
            AtomicFile.ClearReadOnly(live);
            File.Copy(fresh, live, true);
        }
    }

    /// <summary>Is a queued rename or a staged copy still waiting to be put in place?</summary>
    public static bool QueuedWorkPending(string viewerDir)
        => File.Exists(Path.Combine(viewerDir, "patch.ini")) || BootCopies(viewerDir).Any();

    private static IEnumerable<(string fresh, string live)> BootCopies(string viewerDir)
        => BootCopyNames
            .Select(name => (fresh: Path.Combine(viewerDir, BootCopyFolder.Replace('/', Path.DirectorySeparatorChar), name),
                live: Path.Combine(viewerDir, LiveFolder.Replace('/', Path.DirectorySeparatorChar), name)))
            .Where(p => File.Exists(p.fresh) && (!File.Exists(p.live) || File.GetLastWriteTimeUtc(p.fresh) != File.GetLastWriteTimeUtc(p.live)));

    /// <summary>
    /// The launcher libraries pol.exe loads for a region.
    /// </summary>
    public static IReadOnlyList<string> BootCopyNamesFor(PolRegion region) => region == PolRegion.Europe
        ? ["appEU.dll", "polcoreEU.dll"]
        : ["app.dll", "polcore.dll"];

    /// <summary>Every launcher library that may be staged, for either region.</summary>
    public static readonly IReadOnlyList<string> BootCopyNames = ["app.dll", "appEU.dll", "polcore.dll", "polcoreEU.dll"];

    /// <summary>patch.ini's Rename section, one key=value entry per string.</summary>
    private static IEnumerable<string> RenameSection(string ini)
    {
        // A section longer than this buffer is cut short.
        var buf = new char[32767];
        var n = Kernel32.GetPrivateProfileSectionW("Rename", buf, buf.Length, ini);
        // The section comes back as entries separated by null characters.
        return new string(buf, 0, n).Split('\0', StringSplitOptions.RemoveEmptyEntries);
    }
}

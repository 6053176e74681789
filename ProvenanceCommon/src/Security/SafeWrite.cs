using Provenance.Common.IO;
using Provenance.Common.Security;

namespace Provenance.Common.Security;

/// <summary>Writes a file through a temp file and a rename, so it comes up whole or the old
/// one stays; links are refused and the folders on the way are pinned first.</summary>
public static class SafeWrite
{
    /// <param name="backup">Decides, from the file's path, what happens to its previous
    /// contents.</param>
    /// <param name="flushToDisk">Whether the bytes are forced out to the disk before the
    /// rename.</param>
    public static void Replace(string path, byte[] bytes, string top,
        Func<string, Backup>? backup = null, IEnumerable<string>? refuse = null, bool flushToDisk = false)
    {
        // The .bak and temp names below are built from the absolute path.
        var full = Path.GetFullPath(path);
        var dir = Path.GetDirectoryName(full)!;
        var bak = full + ".bak";
        var tmp = AtomicFile.TempFor(full);
        // Every name about to be touched is checked for links: the target, the .bak when a backup
        // is wanted, the temp, and the caller's extras.
        var sacred = new List<string>(refuse ?? Array.Empty<string>()) { full };
        if (backup != null) sacred.Add(bak);
        sacred.Add(tmp);
        LinkCheck.Refuse(sacred);
        // Pins the folders from top down to dir until the method returns.
        using var pins = FolderPins.HoldFollowingLinksAboveOrThrow(top, dir);
        // Later moves go through the pinned real folder path rather than the name given.
        full = pins.Real(full);
        bak = pins.Real(bak);
        tmp = pins.Real(tmp);
        // The backup choice is made from the real path.
        var keep = backup?.Invoke(full) ?? Backup.None;
        bool tookOver = false;
        try
        {
            // The temp is written in full, and flushed if asked, before the target is touched.
            AtomicFile.WriteNew(tmp, bytes, flushToDisk);
            if (backup == null)
            {
                // Rechecked just before the rename, so a folder swapped after pinning is caught.
                pins.Recheck(dir, full);
                File.Move(tmp, full, true);
            }
            else
            {
                pins.Recheck(dir, full, bak);
                // Records whether File.Replace is attempted, for the cleanup below.
                tookOver = File.Exists(full);
                if (tookOver)
                    File.Replace(tmp, full, keep == Backup.Keep ? bak : null);
                else
                    File.Move(tmp, full);
            }
        }
        catch
        {
            // If a replace was under way and the target is gone, the temp may be the only copy of
            // the new bytes, so it is kept.
            if (!tookOver || File.Exists(full)) FileDelete.Try(tmp);
            throw;
        }
        // DropOld passed no backup name to File.Replace. This removes a .bak left from earlier; a
        // missing one is no error.
        if (keep == Backup.DropOld) File.Delete(bak);
    }

    /// <summary>Builds the file through a temp file that <paramref name="write"/> fills, and
    /// rechecks the pinned folder before it's put in place.</summary>
    public static void Replace(FolderPins pins, string dir, string path,
        Action<FileStream> write)
    {
        AtomicFile.Build(path, tmp =>
        {
            // CreateNew fails on an existing temp instead of writing into it.
            using (var stream = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                write(stream);
            // Rechecked after writing and before Build puts the file in place.
            pins.Recheck(dir);
        });
    }

    /// <summary>Writes under the first of <paramref name="nameFor"/>'s names, numbered 1-999,
    /// that has nothing at it, and returns it; null when all are taken. A taken name is
    /// skipped without being touched.</summary>
    public static string? CreateFree(string dir, byte[] bytes, Func<int, string> nameFor)
    {
        // The folder itself must not be a link.
        LinkCheck.Refuse(dir);
        using var pins = FolderPins.HoldFollowingLinksAboveOrThrow(dir, dir);
        for (int number = 1; number < 1000; number++)
        {
            var name = nameFor(number);
            var written = pins.Real(Path.Combine(dir, name));
            var tmp = AtomicFile.TempFor(written);
            LinkCheck.Refuse(written, tmp);
            // A dangling link at the name still counts as taken.
            if (Path.Exists(written)) continue;
            try
            {
                AtomicFile.WriteNew(tmp, bytes);
                pins.Recheck(dir, written);
                // No overwrite, so a file that appeared after the check is never replaced.
                try { File.Move(tmp, written, false); return name; }
                // Taken in the meantime: try the next number.
                catch (IOException) when (Path.Exists(written)) { }
            }
            finally { FileDelete.Try(tmp); }
        }
        // All 999 names were taken.
        return null;
    }

    /// <summary>What happens to the file's previous contents.</summary>
    public enum Backup { None, Keep, DropOld }
}

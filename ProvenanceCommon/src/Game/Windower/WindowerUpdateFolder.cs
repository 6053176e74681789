using System.IO.Compression;
using System.Security.Cryptography;
using Provenance.Common.Settings;
using Serilog;

namespace Provenance.Common.Game.Windower;

/// <summary>
/// One update of a Windower folder. Files are staged under updates/temp, folders are pinned,
/// failures go into a shared error list, and every download and step uses the current token.
/// </summary>
internal sealed class WindowerUpdateFolder : IDisposable
{
    public readonly string Root;

    public CancellationToken Ct { get; private set; }

    public readonly WindowerHttp Http;
    public readonly Security.FolderPins Pins;
    public readonly List<string> Errors;

    /// <summary>
    /// Folders already reported as refused. This keeps each one to a single message, matched
    /// without regard to case.
    /// </summary>
    private readonly HashSet<string> _refused = new(StringComparer.OrdinalIgnoreCase);

    public WindowerUpdateFolder(string root, WindowerHttp http, Security.FolderPins pins, List<string> errors, CancellationToken ct)
    {
        Root = root;
        Http = http;
        Pins = pins;
        Errors = errors;
        Ct = ct;
    }

    /// <summary>
    /// Later downloads and steps use the new token.
    /// </summary>
    public void Retarget(CancellationToken ct) => Ct = ct;

    public static string TempDirOf(string windowerDir) => Path.Combine(windowerDir, "updates", "temp");

    public string TempDir => TempDirOf(Root);

    /// <summary>
    /// The message a failure is recorded with - the one a deliberate give-up wrote, or the
    /// one this spot has always put in front of the person.
    /// </summary>
    public static string Reason(Exception e, string ours)
    {
        if (Shown.Is(e))
        {
            // A deliberate give-up - its message is the sentence, written where the choice was made.
            return e.Message;
        }

        // The exception's own detail goes only to the debug log. The person sees the fixed
        // sentence.
        Log.Debug("Windower update: {Line}", $"{ours} ({e.GetType().Name}: {e.Message})");
        return ours;
    }

    /// <summary>The message for a file of Windower's that couldn't be written.</summary>
    public static string WriteFailed(Exception e, string what) => Reason(e,
        what + " couldn't be written. Try again, and if it keeps happening, check nothing else is using it and the drive isn't full.");

    public string NewTemp()
    {
        Directory.CreateDirectory(TempDir);
        // A fresh GUID name each time, so no two temp files in the staging folder share a name.
        return Path.Combine(TempDir, Guid.NewGuid().ToString());
    }

    /// <summary>
    /// Downloads one file into its own temp file and checks it with <paramref name="usable"/>
    /// before anything gets to use it. A file that doesn't pass is removed and noted with
    /// <paramref name="unusable"/>.
    /// </summary>
    public async Task<(WindowerFetch Got, string? Path)> FetchToTemp(
        Uri site, string url, DateTime? since, string what,
        Func<string, bool>? usable = null, string? unusable = null)
    {
        var temp = NewTemp();
        var got = await Http.DownloadAsync(site, url, temp, since, Ct);
        if (!got.Ok)
        {
            Note(what, got);
            return (got, null);
        }

        if (usable != null && !usable(temp))
        {
            // Whenever a usable check is given, its unusable message has to be given as well, or a
            // null is added to Errors.
            Errors.Add(unusable!);
            Delete(temp);
            return (got, null);
        }

        return (got, temp);
    }

    /// <summary>Notes a file that didn't come down, as much as the fetch reported.</summary>
    public void Note(string what, WindowerFetch f)
    {
        switch (f.Outcome)
        {
            // Ok and HostOffline record no error here.
            case WindowerFetchOutcome.Ok:
            case WindowerFetchOutcome.HostOffline:
                break;
            case WindowerFetchOutcome.HttpError:
                Errors.Add($"{what} couldn't be downloaded, {f.Host} answered {f.Status}.");
                break;
            case WindowerFetchOutcome.Unreachable:
                Errors.Add(f.Host + " couldn't be reached, so nothing else was downloaded from it.");
                break;
            case WindowerFetchOutcome.Broken:
                Errors.Add(what + " didn't download completely, so it wasn't used.");
                break;
        }
    }

    /// <summary>
    /// Whether a target's folder can be written into - as its pinning says. A folder that can't
    /// be pinned is noted once.
    /// </summary>
    public bool Ready(string target)
    {
        var dir = Path.GetDirectoryName(target)!;
        bool pinned;
        try
        {
            // An I/O or access failure while pinning counts as not pinned.
            pinned = Pins.Pin(dir);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            pinned = false;
        }

        if (!pinned)
        {
            // Add returns false for a folder already noted, so its message appears once per
            // update.
            if (_refused.Add(dir))
            {
                Errors.Add(Path.GetRelativePath(Root, dir) + " goes through a link, so nothing was written there.");
            }

            return false;
        }

        // This one is reported on every call, not once per target.
        if (WindowerFiles.IsLinkOrFolder(target))
        {
            Errors.Add(Path.GetRelativePath(Root, target) + " is a link or a folder, so it wasn't replaced.");
            return false;
        }

        return true;
    }

    /// <summary>
    /// Runs one step and keeps an unexpected exception to that step - unless cancellation is what
    /// is going on, which has to stop everything rather than be swallowed by the step it came from.
    /// </summary>
    public async Task Step(Func<Task> step)
    {
        try
        {
            await step();
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !Ct.IsCancellationRequested)
        {
            // Cancellation is let through only when this update's own token asked for it. An
            // OperationCanceledException from anything else is recorded as this step's error and
            // the update goes on.
            Errors.Add(Reason(ex, "Provenance ran into a problem it didn't expect. Try again in a moment."));
        }
    }

    /// <summary>
    /// IOExceptions raised in here carry this code, so a retry on a busy file sees a link found
    /// along the way as this case and stops, rather than retrying it.
    /// </summary>
    private const int LinkFound = unchecked((int)0x8007112B);

    /// <summary>
    /// Marked with Shown, so Reason passes this message through as written.
    /// </summary>
    private static IOException ThroughLink(string what) => Shown.Mark<IOException>(
        new IOException(what + " goes through a link, so nothing more was written there.") { HResult = LinkFound });

    /// <summary>
    /// Checks that this entry's folder and the staging folder are still pinned as they were. It also
    /// checks that the entry itself hasn't become a link or a folder. A write through one would land
    /// somewhere else. The check runs at every step of an update, not once per file.
    /// </summary>
    public void Guard(string target)
    {
        var dir = Path.GetDirectoryName(target)!;
        if (!Pins.Intact(dir) || !Pins.Intact(TempDir) || WindowerFiles.IsLinkOrFolder(target))
        {
            // Throwing rather than returning false stops the whole step, not just this file.
            throw ThroughLink(Path.GetRelativePath(Root, target));
        }
    }

    /// <summary>
    /// Moves this file into a temp file of its own, retrying briefly while it is busy. Returns the
    /// backup, or null when there was no file to move.
    /// </summary>
    public string? Backup(string file)
    {
        // Up to 10 attempts 50 ms apart, about 450 ms of waiting, before the tenth failure is
        // thrown. A LinkFound error from Guard is thrown at once without a retry.
        for (var attempt = 1; ; attempt++)
        {
            if (!File.Exists(file))
            {
                return null;
            }

            var backup = NewTemp();
            try
            {
                // Guarded again on each attempt, since the folder may have changed during the
                // wait.
                Guard(file);
                File.Move(file, backup);
                return backup;
            }
            catch (FileNotFoundException)
            {
                // Gone between the check above and the move - nothing to put back and nothing
                // to swap over it, so the caller writes it as new.
                return null;
            }
            catch (IOException ex) when (attempt < 10 && ex.HResult != LinkFound)
            {
                Thread.Sleep(50);
            }
        }
    }

    /// <summary>
    /// Moves the current file aside and puts the new one in its place. If the new one can't be moved
    /// into place, the old one is put back.
    /// </summary>
    public void Swap(string fresh, string target)
    {
        // A null backup means the target didn't exist. A failed move is then rethrown with nothing
        // to restore.
        var backup = Backup(target);
        try
        {
            Guard(target);
            File.Move(fresh, target);
        }
        catch when (backup != null)
        {
            // A failed restore is ignored, so the original move failure is the one thrown. The old
            // file is then left in the staging folder.
            try
            {
                Guard(target);
                File.Move(backup, target);
            }
            catch (Exception inner) when (inner is IOException or UnauthorizedAccessException)
            {
            }

            throw;
        }
    }

    /// <summary>
    /// Writes one archive entry into its own new temp file and keeps the entry's last-written time.
    /// Returns the temp file, for the caller to swap into place or remove.
    /// </summary>
    public string WriteEntry(ZipArchiveEntry entry)
    {
        var tmp = NewTemp();
        try
        {
            using var src = entry.Open();
            // new, and stamped through its own handle - so the timestamp lands on the file that was
            // written, not on a name that something else might have taken since.
            using var dst = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            src.CopyTo(dst);
            dst.Flush();
            File.SetLastWriteTime(dst.SafeFileHandle, entry.LastWriteTime.DateTime);
            return tmp;
        }
        catch
        {
            // A partly written temp file is removed on any failure, cancellation included.
            Provenance.Common.IO.FileDelete.Try(tmp);
            throw;
        }
    }

    /// <summary>Writes one archive entry into its place, through a file of its own - see Swap.</summary>
    public void Extract(ZipArchiveEntry entry, string target)
    {
        var src = WriteEntry(entry);
        try
        {
            Swap(src, target);
        }
        catch
        {
            // The written copy is removed if it didn't end up in place.
            Provenance.Common.IO.FileDelete.Try(src);
            throw;
        }
    }

    /// <summary>Moves one file to its place, once Guard has checked the target.</summary>
    public void Move(string from, string to, bool overwrite = false)
    {
        Guard(to);
        // With overwrite false, the move throws if the destination already exists.
        File.Move(from, to, overwrite);
    }

    /// <summary>Deletes one file through the folder pins.</summary>
    public void Delete(string path) => Pins.DeleteEntry(path);

    /// <summary>
    /// Removes everything this update left in the staging folder, after releasing its pin.
    /// </summary>
    public void Cleanup()
    {
        // The update's own pin on the staging folder is let go first. DeleteTree then takes a
        // fresh pin of its own on the folder.
        Pins.Release(TempDir);
        DeleteTree(Pins, TempDir);
    }

    /// <summary>
    /// Deletes everything under one directory through its own pin. It then deletes the directory
    /// itself through the pin on its parent.
    /// </summary>
    private static void DeleteTree(Security.FolderPins parent, string dir)
    {
        // The folder's own pin, held while it is emptied out.
        using (var pins = Security.FolderPins.HoldExact(dir, dir))
        {
            // When the folder can't be pinned, nothing under it is touched. Only the folder entry
            // itself is deleted, through the parent's pin.
            if (pins is not null)
            {
                List<string> entries;
                try
                {
                    // Listed in full before anything is deleted, so deletions don't disturb the
                    // enumeration.
                    entries = Directory.EnumerateFileSystemEntries(dir).ToList();
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // A folder that can't be listed is treated as empty.
                    entries = new();
                }

                foreach (var entry in entries)
                {
                    // Stop emptying it as soon as the folder is no longer the one that was pinned.
                    if (!pins.Intact(dir))
                    {
                        break;
                    }

                    FileAttributes attrs;
                    try
                    {
                        attrs = File.GetAttributes(entry);
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                    {
                        // Gone between listing it and asking - nothing left to do with it.
                        continue;
                    }

                    if (attrs.HasFlag(FileAttributes.Directory))
                    {
                        // A link to a folder is deleted as an entry rather than visited: anything
                        // under it is wherever it points, which isn't this tree.
                        if (!attrs.HasFlag(FileAttributes.ReparsePoint) || !Security.LinkCheck.IsRedirect(entry))
                        {
                            DeleteTree(pins, entry);
                            continue;
                        }
                    }

                    // Files, and links to folders, are deleted through this folder's pin.
                    pins.DeleteEntry(entry);
                }
            }
        }

        // Removing the folder is a change to its parent, so it goes through the parent's pin.
        parent.DeleteEntry(dir);
    }

    public void Dispose()
    {
        // This update owns the client and pins it was given, and disposes both.
        Http.Dispose();
        Pins.Dispose();
    }
}

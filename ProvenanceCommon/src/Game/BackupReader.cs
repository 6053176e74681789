using Microsoft.Win32.SafeHandles;

namespace Provenance.Common.Game;

/// <summary>
/// Reads the game's settings files for <see cref="GameSettingsBackup"/>: each one only where it was
/// found, never through a link, and read until the file stays the same for the whole read.
/// </summary>
internal static class BackupReader
{
    /// <summary>How many reads a file gets before it counts as still changing.</summary>
    private const int Tries = 3;

    /// <summary>The wait between two reads of a file that changed while it was read.</summary>
    private static readonly TimeSpan Pause = TimeSpan.FromMilliseconds(100);

    /// <summary>The wait before the files that kept changing get their last reads.</summary>
    private static readonly TimeSpan SettleTime = TimeSpan.FromSeconds(1);

    /// <summary>A file's size, and when it was last written as a UTC file time.</summary>
    internal readonly record struct Stat(long Size, long Written);

    /// <summary>A file a backup takes.</summary>
    /// <param name="Entry">Its name in the backup.</param>
    /// <param name="Path">Where it is.</param>
    /// <param name="Folder">The folder it has to be directly in.</param>
    /// <param name="ZeroIsTorn">An empty one is being written, not empty.</param>
    /// <param name="Stat">How it looked when it was found.</param>
    internal sealed record Found(string Entry, string Path, string Folder, bool ZeroIsTorn, Stat Stat);

    /// <summary>A file read whole, with how it looked all through the read.</summary>
    internal sealed record Taken(Found File, byte[] Data, Stat Stat);

    /// <summary>
    /// Checks that <paramref name="path"/> sits directly in <paramref name="folder"/>, isn't a link
    /// and isn't too big for a backup, and says how it looks. With <paramref name="read"/> the file is
    /// opened for reading and looked at through that handle; without, it's only looked at and no
    /// handle comes back.
    /// </summary>
    internal static SafeFileHandle? OpenChecked(string path, string folder, bool read, out Stat stat)
    {
        var full = Path.GetFullPath(path);
        if (!string.Equals(Path.GetDirectoryName(full), Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder)),
                StringComparison.OrdinalIgnoreCase))
            throw new IOException("it isn't in the folder it was found in any more");
        var info = new FileInfo(full);
        if (info.LinkTarget is not null || info.Attributes.HasFlag(FileAttributes.ReparsePoint))
            throw new IOException("a link, so it's left out");
        if (!read)
        {
            stat = new Stat(info.Length, info.LastWriteTimeUtc.ToFileTimeUtc());
            return Bounded(stat) ? null : throw TooBig();
        }
        var handle = File.OpenHandle(full, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        try
        {
            stat = Look(handle);
            return Bounded(stat) ? handle : throw TooBig();
        }
        catch
        {
            handle.Dispose();
            throw;
        }
    }

    /// <summary>
    /// The file's bytes, or null when it changed under every read, or an empty file that
    /// <see cref="Found.ZeroIsTorn"/> stayed empty.
    /// </summary>
    internal static Taken? ReadSteady(Found found)
    {
        for (var i = 0; i < Tries; i++)
        {
            if (i > 0)
                Thread.Sleep(Pause);
            using var handle = OpenChecked(found.Path, found.Folder, true, out var before);
            if (before.Size == 0 && found.ZeroIsTorn)
                continue;
            var data = new byte[before.Size];
            var n = 0;
            while (n < data.Length && RandomAccess.Read(handle!, data.AsSpan(n), n) is var r and > 0)
                n += r;
            // A file that grew, shrank or was written during the read is read again.
            if (n == data.Length && Look(handle!) == before)
                return new Taken(found, data, before);
        }
        return null;
    }

    /// <summary>
    /// Gives the files that kept changing a moment to settle and one more go: those that read steady
    /// now move from <paramref name="moved"/> to <paramref name="taken"/>, and those that can't be read
    /// leave <paramref name="moved"/> for <paramref name="leftOut"/>.
    /// </summary>
    internal static void SettleDown(List<Taken> taken, List<Found> moved, List<string> leftOut)
    {
        if (moved.Count == 0)
            return;
        Thread.Sleep(SettleTime);
        foreach (var found in moved.ToList())
        {
            try
            {
                if (ReadSteady(found) is not { } now)
                    continue;
                taken.Add(now);
            }
            catch (Exception err) when (err is IOException or UnauthorizedAccessException)
            {
                leftOut.Add($"{found.Entry}: {err.Message}");
            }
            moved.Remove(found);
        }
    }

    private static Stat Look(SafeFileHandle handle)
        => new(RandomAccess.GetLength(handle), File.GetLastWriteTimeUtc(handle).ToFileTimeUtc());

    private static bool Bounded(Stat stat) => stat.Size <= GameSettingsBackup.MaxFile;

    private static IOException TooBig() => new($"bigger than {GameSettingsBackup.MaxFile / (1024 * 1024)} MB, so it's left out");
}

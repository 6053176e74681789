using System;
using System.IO;
using System.Threading.Tasks;

namespace Provenance.Common.IO;

/// <summary>
/// Writes a file by replacing it: the bytes go to a temporary name in the same folder, which is then
/// moved onto <c>path</c> in one step, so a reader never opens a file that is half written.
/// </summary>
public static class AtomicFile
{
    /// <summary>
    /// A name the replacing move can rename from without leaving the folder <c>path</c> is in, and
    /// without colliding with a name another writer made the same way.
    /// </summary>
    public static string TempFor(string path) => $"{path}.{Guid.NewGuid():N}.tmp";

    /// <summary>
    /// The write is replaced only when it completes: the bytes go to a name of their own, are
    /// flushed to disk, and are renamed onto <c>path</c>.
    /// </summary>
    public static void Write(string path, byte[] bytes) => Build(path, tmp => WriteNew(tmp, bytes, true));

    /// <summary>UTF-8 text without a byte order mark.</summary>
    public static void Write(string path, string text) =>
        Build(path, tmp => WriteNew(tmp, new System.Text.UTF8Encoding(false).GetBytes(text), true));

    /// <summary>
    /// The same replacing write for content that is written rather than handed over as bytes
    /// ready made. <paramref name="fill"/> writes into the temporary name and may await while it
    /// does; the rename into place happens only after it returns.
    /// </summary>
    public static Task BuildAsync(string path, Func<string, Task> fill)
    {
        // The temporary name is made beside path, so the move into place stays within one folder.
        var tmp = TempFor(path);

        static async Task Run(string path, string tmp, Func<string, Task> fill)
        {
            try
            {
                // Continuing off the caller's context, so a caller that blocks on this task does
                // not wait on itself.
                await fill(tmp).ConfigureAwait(false);
                // Replaces whatever is at path. For a target marked read-only,
                // ReplaceKeepingReadOnly clears the bit first.
                File.Move(tmp, path, overwrite: true);
            }
            catch
            {
                // A failed fill or a refused move removes the temporary and rethrows. A temporary
                // that cannot be removed is left behind.
                FileDelete.Try(tmp);
                throw;
            }
        }

        return Run(path, tmp, fill);
    }

    /// <summary>
    /// The same replacing write with nothing to wait for.
    /// </summary>
#pragma warning disable AsyncFixer01 // fill runs synchronously, so the task is complete when it returns
    public static void Build(string path, Action<string> fill) =>
        BuildAsync(path, tmp =>
        {
            // fill runs inline, so the task is already complete and GetResult rethrows its
            // exception as thrown, not wrapped.
            fill(tmp);
            return Task.CompletedTask;
        }).GetAwaiter().GetResult();
#pragma warning restore AsyncFixer01

    /// <summary>Bytes written to their own name and moved into place; the token cancels the write.</summary>
    public static Task WriteAsync(string path, byte[] bytes, System.Threading.CancellationToken ct = default) =>
        BuildAsync(path, tmp => File.WriteAllBytesAsync(tmp, bytes, ct));

    /// <summary>
    /// Writes <paramref name="bytes"/> to <paramref name="path"/> only when it does not exist, so
    /// of two writers arriving at the same name one takes it and the other's file stays untouched.
    /// The write goes to a name of its own and is moved into place without overwriting, so half a
    /// file is never at the name.
    /// </summary>
    /// <returns>False when there was nothing to do: the file was there already.</returns>
    public static bool CreateNew(string path, byte[] bytes)
    {
        // This temporary is always removed in the finally, whether the claim was won or lost.
        var tmp = TempFor(path);
        try
        {
            // The bytes are flushed to disk before the name is claimed.
            WriteNew(tmp, bytes, true);
            try
            {
                // overwrite: false is the claim itself. Of two writers only one move succeeds.
                File.Move(tmp, path, overwrite: false);
                return true;
            }
            catch (IOException) when (File.Exists(path))
            {
                // Only an IOException with the file present means another writer got there first;
                // every other failure propagates.
                return false;
            }
        }
        finally
        {
            // After a successful move the temporary name no longer exists, and deleting a missing
            // file does nothing.
            FileDelete.Try(tmp);
        }
    }

    /// <summary>Takes the read-only bit off the file's attributes and returns the attributes it had.</summary>
    public static FileAttributes ClearReadOnly(string path)
    {
        // A missing file reports None, so callers have nothing to put back.
        if (!File.Exists(path)) return FileAttributes.None;
        var original = File.GetAttributes(path);
        if (original.HasFlag(FileAttributes.ReadOnly))
        {
            // Only the read-only bit is removed; every other attribute is kept.
            File.SetAttributes(path, original & ~FileAttributes.ReadOnly);
        }
        // The attributes from before the change, so the caller can restore them.
        return original;
    }

    /// <summary>
    /// Removes a file even when it is marked read-only.
    /// </summary>
    public static void DeleteReadOnly(string path)
    {
        // Deleting a missing file does not throw, so a path that is not there passes quietly.
        ClearReadOnly(path);
        File.Delete(path);
    }

    /// <summary>
    /// Replaces <paramref name="target"/> with <paramref name="temp"/> even when the target is a
    /// file marked read-only, and puts the read-only attribute back afterwards. Making the
    /// clear-replace-restore sequence explicit keeps the launcher in control rather than the OS
    /// default.
    /// </summary>
    public static void ReplaceKeepingReadOnly(string temp, string target)
    {
        // Read before the bit is cleared. A missing target gives None, so nothing is restored
        // later.
        var attrs = ClearReadOnly(target);
        try
        {
            File.Move(temp, target, overwrite: true);
        }
        catch
        {
            // Refusing the swap is not a reason to leave the file writable.
            if (attrs.HasFlag(FileAttributes.ReadOnly))
            {
                // A failed restore is swallowed so that the move's own exception is the one
                // thrown.
                try { File.SetAttributes(target, attrs); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            }
            throw;
        }

        if (attrs.HasFlag(FileAttributes.ReadOnly))
        {
            // All of the original attributes are set back, not just the read-only bit.
            File.SetAttributes(target, attrs);
        }
    }

    internal static void WriteNew(string tmp, byte[] bytes, bool flushToDisk = false)
    {
        // CreateNew throws rather than overwrite an existing name, and FileShare.None keeps others
        // out while the file is written.
        using var file = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        file.Write(bytes);

        if (flushToDisk)
        {
            // Pushes the bytes through the OS cache to disk, not just out of the stream's buffer.
            file.Flush(flushToDisk: true);
        }
    }

}

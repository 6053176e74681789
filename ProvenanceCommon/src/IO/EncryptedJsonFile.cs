using System;
using System.IO;
using System.Text.Json;
using Provenance.Common.Credentials;
using Serilog;

namespace Provenance.Common.IO;

/// <summary>
/// A JSON document kept on disk encrypted to the current account, for the small set the launcher
/// reads and writes itself. One type for them rather than a copy apiece, so the encryption, the
/// write and the way a file that cannot be read is told apart from a file that does not exist at
/// all stay identical.
/// </summary>
public sealed class EncryptedJsonFile<T> where T : class
{
    private readonly string _path;

    /// <summary>The extra entropy the protection is keyed with.</summary>
    private readonly byte[] _entropy;

    private readonly string _logName;

    /// <summary>
    /// A file that failed to decrypt or deserialize is moved aside (keeping the evidence) and the
    /// load behaves as if the file were absent.
    /// </summary>
    private readonly bool _setAsideUnreadable;

    /// <summary>
    /// Where the last load found a file it could not take in. Held apart from where there was none
    /// because a save over it would replace what could not be read. Cleared by a load that starts
    /// over, a successful move aside or a save.
    /// </summary>
    private bool _unread;

    public EncryptedJsonFile(string path, byte[] entropy, string logName, bool setAsideUnreadable = true)
    {
        _path = path;
        _entropy = entropy;
        _logName = logName;
        _setAsideUnreadable = setAsideUnreadable;
    }

    /// <summary>Whether the last load found a file it could not take in, which a save has to be careful over.</summary>
    public bool Unread => _unread;

    /// <summary>
    /// The digest of the last file this instance wrote or loaded, so the caller can tell whether the
    /// file has changed since.
    /// </summary>
    public string? Hash { get; private set; }

    /// <summary>
    /// <paramref name="wait"/> retries a read the file's sharing refuses, for a while; without it
    /// the read is tried once.
    /// </summary>
    public T? Load(bool wait = true)
    {
        // Reset first, so a missing file leaves no stale hash and no stale unread mark.
        Hash = null;
        _unread = false;

        // A missing file is absent, not unread, and returns null.
        if (!File.Exists(_path)) return null;

        byte[] cipher;
        try
        {
            // With wait, ten tries with 50ms sleeps between them: up to 450ms of waiting on a file
            // whose sharing refuses the read.
            cipher = SharedFile.ReadAllBytes(_path, tries: wait ? 10 : 1);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A file that could not be read is not a file with nothing in it: _unread keeps a
            // later save from writing over it.
            Log.Warning("{Log}: {Line}", _logName,
                $"{Path.GetFileName(_path)} couldn't be read ({ex.GetType().Name}: {ex.Message})");
            _unread = true;
            return null;
        }

        try
        {
            // A null from Unprotect, or JSON that deserializes to null, is treated as unreadable,
            // just like an exception.
            var plain = Dpapi.Unprotect(cipher, _entropy);
            if (plain is not null)
            {
                var value = JsonSerializer.Deserialize<T>(plain);
                if (value is not null)
                {
                    // Hashed over the encrypted bytes as they sit on disk, so the value can be
                    // compared with FileHash.Sha256 of the file.
                    Hash = FileHash.Sha256(cipher);
                    return value;
                }
            }
        }
        catch
        {
            // fall through to move-aside
        }

        if (_setAsideUnreadable)
        {
            // The aside name only has seconds in it, and the move does not overwrite. A move that
            // fails leaves _unread set, so MakeWay tries again before any save.
            try { File.Move(_path, Aside()); } catch { _unread = true; }
        }

        return null;
    }

    /// <summary>
    /// The name a file that would not be loaded is moved aside under, kept rather than deleted so
    /// the evidence survives.
    /// </summary>
    private string Aside() => _path + "." + DateTime.Now.ToString("yyyyMMddHHmmss") + ".unreadable";

    /// <summary>
    /// Moves a file the last load would not take in aside, so the save that comes next does not
    /// write over what could not be read. Kept rather than deleted, as the load's own move-aside
    /// does. False when the file could not be moved, or may not be.
    /// </summary>
    public bool MakeWay()
    {
        // Nothing was left unread, so nothing stands in the way.
        if (!_unread) return true;

        if (!_setAsideUnreadable)
        {
            Log.Warning("{Log}: {Line}", _logName,
                Path.GetFileName(_path) + " hasn't been read, so it wasn't saved over");
            return false;
        }

        try
        {
            // A file removed since the load leaves nothing to move, and the way is still cleared.
            if (File.Exists(_path))
            {
                File.Move(_path, Aside());
            }

            _unread = false;
            return true;
        }
        catch (Exception ex)
        {
            Log.Warning("{Log}: {Line}", _logName,
                $"{Path.GetFileName(_path)} couldn't be set aside ({ex.GetType().Name}: {ex.Message})");
            return false;
        }
    }

    /// <summary>Returns false (logged) when protection or the write fails; the caller decides what that means for its own state.</summary>
    public bool Save(T value)
    {
        var name = Path.GetFileName(_path);
        try
        {
            // Encryption comes before MakeWay, so a failed encryption also leaves an unread file
            // where it is.
            var cipher = Dpapi.Protect(JsonSerializer.SerializeToUtf8Bytes(value), _entropy);
            if (cipher is null)
            {
                Log.Warning("{Log}: {Line}", _logName, $"{name} couldn't be encrypted, so it wasn't saved");
                return false;
            }

            // The folder may not exist yet on a fresh machine.
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            // Any set-aside happens only after the folder exists and the bytes are ready.
            if (!MakeWay())
            {
                // Already logged; the unread file is left as it is.
                return false;
            }

            // A refused write throws, is logged below and returns false.
            AtomicFile.Write(_path, cipher);
            _unread = false;
            // The same digest a later Load of these bytes would compute.
            Hash = FileHash.Sha256(cipher);
            return true;
        }
        catch (Exception ex)
        {
            Log.Warning("{Log}: {Line}", _logName, $"{name} couldn't be saved ({ex.GetType().Name}: {ex.Message})");
            return false;
        }
    }
}

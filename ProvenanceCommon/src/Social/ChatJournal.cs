using System.Buffers.Binary;
using System.Text;
using System.Text.Json;
using Provenance.Common.Credentials;
using Provenance.Common.IO;
using Serilog;

namespace Provenance.Common.Social;

/// <summary>
/// The private messages PlayOnline keeps, mirrored to a file Provenance reads back first.
///
/// Each login appends what came back since the last one as an encrypted batch with its length in
/// front, and Replay reads them in order: a batch changes the entries it listed and adds some.
/// </summary>
internal sealed class ChatJournal
{
    /// <summary>Compact once this many batches have been appended.</summary>
    public const int MostBatches = 100;
    /// <summary>Compact once the file is this big.</summary>
    public const int MostBytes = 262_144;

    /// <summary>
    /// Entropy the journal's batches are protected with.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.ASCII.GetBytes("Provenance PlayOnline chat log journal v1");

    /// <summary>
    /// Path of the journal file.
    /// </summary>
    private string file;

    /// <summary>
    /// Bytes of the file known to hold whole batches. Append cuts back to this, and CutShort
    /// compares the disk against it.
    /// </summary>
    private long _length;
    private int _batches;
    private bool _unread;

    /// <summary>
    /// Something past the last readable batch is still on the disk and couldn't be cut off yet.
    /// </summary>
    public bool Leftover { get; private set; }

    public ChatJournal(string path)
    {
        file = path;
        // Not known until Replay has run.
        _unread = true;
    }

    /// <summary>
    /// Whether the log should be compacted: it couldn't be read, has grown past its limits, or is
    /// shorter on the disk than what was read or written.
    /// </summary>
    public bool Full => _unread || _batches >= MostBatches || _length >= MostBytes || CutShort();

    /// <summary>
    /// Reads what earlier logins appended and applies it to the current messages, batch by batch.
    ///
    /// Stops at the first batch that doesn't decode, or whose count or changed positions don't fit
    /// the list so far, and marks the log unread. Stops without that mark at a batch written against
    /// another base.
    /// </summary>
    public void Replay(string logHash, List<ChatEntry> entries)
    {
        // Cleared first so a second Replay doesn't add to counts from an earlier one.
        _length = 0;
        _batches = 0;
        _unread = false;
        Leftover = false;
        if (!File.Exists(file))
            return;

        byte[] data;
        try
        {
            data = SharedFile.ReadAllBytes(file, 10);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Log.Warning("{Log}: {Line}", "Messages", $"{Path.GetFileName(file)} couldn't be read ({e.GetType().Name}: {e.Message})");
            _unread = true;
            return;
        }

        var position = 0;
        // A tail of four bytes or fewer can't hold a length plus data, so it is left past _length.
        while (data.Length - position > 4)
        {
            var length = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(position));
            // A bad length is treated as a torn tail, not an unreadable log. Reading stops and the
            // bytes from here on are cut off below.
            if (length <= 0 || length > data.Length - position - 4)
                break;

            var batch = Read(data.AsSpan(position + 4, length).ToArray());
            // A batch against another base ends the replay without marking the log unread. It and
            // everything after it are cut off below.
            if (batch != null && batch.Base != logHash)
                break;
            // The count must equal the list as it stands, so batches apply only in the order they
            // were written.
            if (batch == null || batch.Count != entries.Count ||
                batch.Changed.Keys.Any(i => i < 0 || i >= entries.Count))
            {
                _unread = true;
                break;
            }

            // Changes go in before additions, so changed positions refer to the list as it was
            // before this batch.
            foreach (var (seat, changed) in batch.Changed)
                entries[seat] = changed;
            entries.AddRange(batch.Added);

            position += 4 + length;
            _batches += 1;
        }

        _length = position;
        // When the log is unread, nothing is cut, so the whole file stays for MakeWay to move
        // aside.
        Leftover = !_unread && position < data.Length && !Cut();
    }

    /// <summary>
    /// One read of the PlayOnline chat log, against what the reply that preceded it listed.
    /// </summary>
    internal sealed record Batch(string Base, int Count, Dictionary<int, ChatEntry> Changed, List<ChatEntry> Added);

    private static Batch? Read(byte[] cipher)
    {
        try
        {
            var plain = Dpapi.Unprotect(cipher, Entropy);
            // Missing lists or null items reject the whole batch, so Replay never puts a null into
            // the entries.
            return plain == null
                ? null
                : JsonSerializer.Deserialize<Batch>(plain) is { Base: not null, Changed: not null, Added: not null } batch
                     && !batch.Added.Contains(null!)
                     && !batch.Changed.ContainsValue(null!)
                    ? batch
                    : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Adds one read's batch to the log, encrypted and with its length in front. True when it's
    /// wholly on the disk.
    /// </summary>
    public bool Append(Batch batch)
    {
        var name = Path.GetFileName(file);
        try
        {
            var plain = JsonSerializer.SerializeToUtf8Bytes(batch);
            var protect = Dpapi.Protect(plain, Entropy);
            if (protect == null)
            {
                Log.Warning("{Log}: {Line}", "Messages", $"{name} couldn't be encrypted, so it wasn't saved");
                return false;
            }

            // Record layout: a 4-byte little-endian length, then the encrypted batch.
            var record = new byte[4 + protect.Length];
            BinaryPrimitives.WriteInt32LittleEndian(record, protect.Length);
            protect.CopyTo(record, 4);

            // Cut back to where this side last stood before the new batch goes on the end.
            using var out_ = new FileStream(file, FileMode.OpenOrCreate, FileAccess.Write, FileShare.None);
            // If Replay never ran, _length is 0 and this empties the file.
            out_.SetLength(_length);
            out_.Seek(0, SeekOrigin.End);
            out_.Write(record);
            // Flushed through to the disk before the counts move, so _length only covers bytes
            // actually written.
            out_.Flush(true);

            _length += record.Length;
            _batches += 1;
            Leftover = false;
            return true;
        }
        catch (Exception e)
        {
            Log.Warning("{Log}: {Line}", "Messages", $"{name} couldn't be saved ({e.GetType().Name}: {e.Message})");
            // A partial record may sit past _length. The next Append, Tidy or Reset cuts it off.
            Leftover = true;
            return false;
        }
    }

    /// <summary>
    /// Moves an unreadable log aside under a timestamped name so a new one can start.
    /// </summary>
    public bool MakeWay()
    {
        if (!_unread)
            return true;

        try
        {
            if (File.Exists(file))
                File.Move(file, file + "." + DateTime.Now.ToString("yyyyMMddHHmmss") + ".unreadable");
            _unread = false;
            return true;
        }
        catch (Exception e)
        {
            Log.Warning("{Log}: {Line}", "Messages", $"{Path.GetFileName(file)} couldn't be set aside ({e.GetType().Name}: {e.Message})");
            return false;
        }
    }

    /// <summary>
    /// Empties the log so the next batch starts it over.
    /// </summary>
    public void Reset()
    {
        // An unreadable log is kept whole so MakeWay can set it aside.
        if (_unread)
            return;

        _length = 0;
        _batches = 0;
        // With _length at 0, Cut deletes the file.
        Leftover = !Cut();
    }

    /// <summary>
    /// Tries again to cut off what's left past the journal's length.
    /// </summary>
    public void Tidy()
    {
        if (Leftover)
            Leftover = !Cut();
    }

    /// <summary>
    /// Cuts the file back to what the journal has read or written, deleting it when that's nothing.
    /// True once the file is no longer than that on the disk.
    /// </summary>
    private bool Cut()
    {
        try
        {
            if (!File.Exists(file))
                return true;
            if (_length == 0)
            {
                File.Delete(file);
                return true;
            }
        }
        catch (Exception)
        {
            // Fall through and try to shorten it instead.
        }

        try
        {
            // Only ever shortens. Other open handles stay valid because reads and deletes are
            // shared.
            using var out_ = new FileStream(file, FileMode.Open, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
            if (out_.Length > _length)
                out_.SetLength(_length);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    private bool CutShort()
    {
        // Nothing read or written, so a missing or empty file is expected.
        if (_length == 0)
            return false;
        try
        {
            var info = new FileInfo(file);
            return !info.Exists || info.Length < _length;
        }
        catch (Exception)
        {
            // If the size can't be checked, the log is assumed short, which forces a compaction.
            return true;
        }
    }
}

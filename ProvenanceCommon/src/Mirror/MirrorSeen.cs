namespace Provenance.Common.Mirror;

using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading;
using Provenance.Common.IO;

/// <summary>
/// The client's monotonic publish memory (ADR-0161): the newest publish time accepted per region,
/// kept atomically on disk — including across restarts, so a rolled-back manifest is refused even
/// right after one. Each process holds every time it accepted in memory, so acceptances NEVER
/// depend on a disk round-trip; a failed write only loses durability and is ignored.
/// </summary>
public sealed class MirrorSeen
{
    /// <summary>The per-user memory file the release clients consult.</summary>
    public static MirrorSeen Shared { get; } = new(AppPaths.UserData is { } dir
        ? Path.Combine(dir, "mirror-seen") : null, MirrorFloor.Published);

    private readonly string? _path;
    private readonly DateTimeOffset _floor;
    private const int MaxFileBytes = 64 * 1024;
    private readonly Lock _gate = new();
    private Dictionary<string, DateTimeOffset>? _seen;

    /// <summary>Build over a state file (null = memory only) with the release floor.</summary>
    public MirrorSeen(string? path, DateTimeOffset floor)
    {
        _path = path;
        _floor = floor;
    }

    /// <summary>The release floor: no publish may predate the clients (ADR-0162).</summary>
    public DateTimeOffset Floor => _floor;

    /// <summary>Judge a publish: false when older than the floor or the newest this client
    /// ever adopted for the region. An acceptance becomes the region's new high-water even
    /// if the disk write fails, so a failed refresh can never roll back later adoptions.</summary>
    public bool Accept(string region, DateTimeOffset published)
    {
        lock (_gate)
        {
            // Disk is read once, lazily, under the lock. Later calls use only the in-memory map.
            _seen ??= Read();
            bool had = _seen.TryGetValue(region, out var prev);
            // The bar is the later of the stored time and the floor, so a stored time below the
            // floor never lowers it.
            DateTimeOffset newest = had && prev > _floor ? prev : _floor;
            // A publish equal to the bar passes, so re-reading the current publish is accepted.
            if (published < newest) return false;
            // Writes only when the high-water rises. With a stored t5, t4 is refused, t5 passes
            // without a write, and t6 is stored.
            if (!had || published > prev)
            {
                _seen[region] = published;
                Write(_seen);
            }
            return true;
        }
    }

    private Dictionary<string, DateTimeOffset> Read()
    {
        try
        {
            // The size cap bounds what is read before deserializing. A missing, oversized or null
            // file starts empty.
            if (_path != null && File.Exists(_path) && new FileInfo(_path).Length <= MaxFileBytes
                && JsonSerializer.Deserialize<Dictionary<string, DateTimeOffset>>(File.ReadAllBytes(_path))
                    is { } seen)
                return new Dictionary<string, DateTimeOffset>(seen, StringComparer.Ordinal);
        }
        catch (Exception)
        {
            // unreadable memory on disk resets to nothing; the floor still guards
        }
        return new Dictionary<string, DateTimeOffset>(StringComparer.Ordinal);
    }

    // a failed write is ignored; the in-memory high-water still holds
    private void Write(Dictionary<string, DateTimeOffset> seen)
    {
        if (_path == null) return;
        try
        {
            // The directory may not exist yet on first write.
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            AtomicFile.Write(_path, JsonSerializer.SerializeToUtf8Bytes(seen));
        }
        catch (Exception)
        {
        }
    }
}

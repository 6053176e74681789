using System.Collections;
using Provenance.Common.IO;
using Provenance.Common.Install;
using Provenance.Common.Mirror;
using Provenance.Common.Patcher;
using Provenance.Common.PolFormat;

namespace Provenance.Common.Game;

/// <summary>
/// The large-address-aware bit in the viewer executable's PE header.
///
/// The bit is only ever moved in builds whose hashes are known, both with and
/// without it, and every write is checked against the expected hash.
/// </summary>
public static class LargeAddressAware
{
    /// <summary>
    /// The (without, with) hash pairs of the known viewer builds, one per distinct build.
    /// </summary>
    internal static readonly (string Without, string With)[] Known =
        [.. ViewerBuild.Known.PolExes.Select(p => (p.PolExe, p.PolExeLaa)).Distinct()];
    /// <summary>
    /// Bit 0x20 of the Characteristics byte located by PeFile, the PE large-address-aware flag.
    /// </summary>
    private const byte Flag = 0x20;
    // HRESULT_FROM_WIN32 of ERROR_SHARING_VIOLATION and ERROR_LOCK_VIOLATION.
    private const int SharingViolation = unchecked((int)0x80070020);
    private const int LockViolation = unchecked((int)0x80070021);

    /// <summary>
    /// Every (without, with) pair this is willing to move the bit between: the known
    /// viewer builds plus the pair of every signed build.
    /// </summary>
    internal static IEnumerable<(string Without, string With)> Pairs() =>
        Known.Concat(SignedBuilds.Entries().Select(b => (b.PolExe, b.PolExeLaa))).Distinct();

    /// <summary>
    /// The hashes of the given image with the bit cleared and with it set, or null
    /// when it is not a PE this recognises. The bit is located from the image's own
    /// headers.
    /// </summary>
    public static (string Without, string With)? Pair(byte[] pol)
    {
        if (PeFile.CharacteristicsAt(pol) is not { } at) return null;
        var without = (byte[])pol.Clone();
        // Cleared first and then set, so the pair comes out the same whether or not the input
        // carries the bit.
        without[at] &= unchecked((byte)~Flag);
        var with = (byte[])without.Clone();
        with[at] |= Flag;
        return (FileHash.Sha256(without), FileHash.Sha256(with));
    }

    /// <summary>
    /// Whether the file carries the bit, or null when it cannot be told: not a PE this
    /// recognises, or the file cannot be read.
    /// </summary>
    public static bool? Read(string path)
    {
        try
        {
            using var fs = SharedFile.OpenRead(path);
            return BitAt(fs) is { } at
                ? (ByteAt(fs, at) & Flag) != 0
                : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>
    /// Whether the file's hash is either rendering of any known pair.
    /// </summary>
    public static bool IsKnownBuild(string path) =>
        Pairs().Any(pair => IsKnownBuild(path, pair));

    /// <summary>IsKnownBuild against one pair.</summary>
    internal static bool IsKnownBuild(string path, (string Without, string With) known)
    {
        using var fs = SharedFile.OpenRead(path);
        var sha = FileHash.Sha256(fs);
        return sha == known.Without || sha == known.With;
    }

    /// <summary>
    /// Set or clear the bit in place. One byte is written, the file's hash is then
    /// checked against the expected rendering, and the byte is put back when that fails.
    /// </summary>
    public static Result Set(string path, bool on)
    {
        // The pair the file's own hash belongs to, falling back to the first known one.
        var known = Known[0];
        try
        {
            using var fs = SharedFile.OpenRead(path);
            var sha = FileHash.Sha256(fs);
            // A file matching no pair is checked against the first known pair, so the write below
            // refuses it on the hash check.
            known = Pairs().FirstOrDefault(k => sha == k.Without || sha == k.With, Known[0]);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Settled on the write below, which is where a locked or unreadable file comes out.
        }
        return Set(path, on, known);
    }

    internal static Result Set(string path, bool on, (string Without, string With) known)
    {
        long at;
        byte header;
        bool was;
        try
        {
            // Held with no sharing from the hash check through any rollback, so nothing else can
            // change the file in between; another holder surfaces as InUse.
            using var fs = OpenToWrite(path, known);
            if (BitAt(fs) is not { } located) return Result.NotPe;
            at = located;

            header = ByteAt(fs, at);
            was = (header & Flag) != 0;
            var sha = FileHash.Sha256(fs);
            // The whole file must hash to the rendering that matches its current bit, so any other
            // difference stops here before a write.
            if (sha != (was ? known.With : known.Without)) return Result.UnknownBuild;
            // Already as asked: nothing is written.
            if (was == on) return Result.Done;
            try
            {
                // Only the flag bit changes; the rest of the header byte is kept.
                Put(fs, at, (byte)(on ? header | Flag : header & ~Flag));
                if (FileHash.Sha256(fs) == (on ? known.With : known.Without)) return Result.Done;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
            // Whatever was written goes back to the byte read before.
            try { Put(fs, at, header); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
            // Failed is returned even when the byte was put back.
            return Result.Failed;
        }
        catch (IOException ex) when (ex.HResult is LockViolation or SharingViolation)
        {
            // This filtered catch has to stay ahead of the plain IOException one, which would
            // otherwise take these.
            return Result.InUse;
        }
        catch (UnauthorizedAccessException)
        {
            return Result.Denied;
        }
        catch (IOException)
        {
            return Result.Failed;
        }
    }

    /// <summary>
    /// Opens the file exclusively for reading and writing. When access is denied and
    /// the file is a read-only key file of the known build, its read-only attribute is
    /// cleared and the open is tried again.
    /// </summary>
    private static FileStream OpenToWrite(string path, (string Without, string With) known)
    {
        try
        {
            return new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
        }
        catch (UnauthorizedAccessException)
        {
            var attrs = File.GetAttributes(path);
            // The read-only attribute is cleared only for the key file, and only when its hash is
            // one rendering of the pair.
            if (!attrs.HasFlag(FileAttributes.ReadOnly)
                || !Path.GetFileName(path).Equals(GameProduct.Viewer.KeyFile, StringComparison.OrdinalIgnoreCase)
                || !IsKnownBuild(path, known)) throw;
            File.SetAttributes(path, attrs & ~FileAttributes.ReadOnly);
            return new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
        }
    }

    /// <summary>
    /// Whether the path names the key file, listed as a known build without the bit
    /// and present as the same build with it set.
    /// </summary>
    public static bool Matches(string relativePath, string? listedSha256, string? actualSha256) =>
        Pairs().Any(pair => Matches(relativePath, listedSha256, actualSha256, pair));

    /// <summary>
    /// The relative path must be exactly the key file's name, in any case; a path with directories
    /// never matches.
    /// </summary>
    internal static bool Matches(string relativePath, string? listedSha256, string? actualSha256,
        (string Without, string With) known) =>
        relativePath.Equals(GameProduct.Viewer.KeyFile, StringComparison.OrdinalIgnoreCase)
            && listedSha256 == known.Without && actualSha256 == known.With;

    /// <summary>
    /// The key file's bytes with the bit cleared, when the file is a known build with
    /// the bit set; otherwise null.
    /// </summary>
    public static byte[]? Unpatched(string path) =>
        Pairs().Select(pair => Unpatched(path, pair)).FirstOrDefault(b => b != null);

    /// <summary>Unpatched against one pair.</summary>
    internal static byte[]? Unpatched(string path, (string Without, string With) known)
    {
        // The name is checked first, so no other file is ever read.
        if (!Path.GetFileName(path).Equals(GameProduct.Viewer.KeyFile, StringComparison.OrdinalIgnoreCase)) return null;
        try
        {
            var bytes = File.ReadAllBytes(path);
            // Only the rendering with the bit set yields bytes; a file already without it gives
            // null.
            if (FileHash.Sha256(bytes) != known.With) return null;
            if (PeFile.CharacteristicsAt(bytes) is not { } at) return null;
            bytes[at] &= unchecked((byte)~Flag);
            return bytes;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }

    private static long? BitAt(Stream s)
    {
        s.Position = 0;
        // The whole file is read, since the locator is given the full image.
        var head = new byte[s.Length];
        s.ReadExactly(head);
        return PeFile.CharacteristicsAt(head);
    }

    private static byte ByteAt(Stream s, long at)
    {
        s.Position = at;
        return (byte)s.ReadByte();
    }

    private static void Put(FileStream fs, long at, byte value)
    {
        fs.Position = at;
        fs.WriteByte(value);
        // Flushed to disk so a change that passes the hash check is not left only in buffers.
        fs.Flush(flushToDisk: true);
    }

    /// <summary>What changing the bit amounted to; only <see cref="Done"/> leaves it as asked.</summary>
    public enum Result
    {
        Done,
        NotPe,
        UnknownBuild,
        InUse,
        Denied,
        Failed,
        /// <summary>The viewer is a build the bit can't be applied to.</summary>
        Unsupported,
    }
}

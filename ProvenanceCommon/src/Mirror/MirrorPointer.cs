namespace Provenance.Common.Mirror;

using System;
using System.Collections.Generic;
using System.IO;

/// <summary>
/// The small pointer object in the manifest's directory (ADR-0161): the region a publish moved,
/// when it was published, and the manifest versions read with it — the one object a
/// consistent read hangs on.
/// </summary>
public sealed record MirrorPointer(
    int Format,
    string Region,
    DateTimeOffset Published,
    IReadOnlyDictionary<string, string> Versions)
{
    /// <summary>The pointer's JSON object bytes.</summary>
    public byte[] ToBytes() => MirrorJson.Pack(this);

    /// <summary>Parse the pointer bytes; throws <see cref="InvalidDataException"/> on a bad header.</summary>
    public static MirrorPointer FromBytes(ReadOnlySpan<byte> data)
    {
        var pointer = MirrorJson.Unpack<MirrorPointer>(data);
        // Only format 1 is read. Versions is checked for null because JSON that lacks the property
        // leaves it null.
        if (pointer.Format != 1 || MirrorJson.Blank(pointer.Region) || pointer.Versions == null)
            throw new InvalidDataException("mirror pointer has a bad header");
        // Every region and version must be non-blank, or the whole pointer is refused.
        foreach (var (region, version) in pointer.Versions)
            if (MirrorJson.Blank(region) || MirrorJson.Blank(version))
                throw new InvalidDataException("mirror pointer has a bad version");
        return pointer;
    }
}

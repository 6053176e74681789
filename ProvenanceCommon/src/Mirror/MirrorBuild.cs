using System;
using System.Collections.Generic;
using System.IO;
using Provenance.Common.Logging;
using Provenance.Common.PolFormat;

namespace Provenance.Common.Mirror
{
    /// <summary>One PolRuntime build: its region as PolRegion names it, its version, and the SHA-256 digests of its files.</summary>
    public sealed record MirrorBuild(string Region, string Version, string PolExe, string PolExeLaa, string Polcore)
    {
        /// <summary>The region as a PolRegion, or null where this client doesn't know it.</summary>
        public PolRegion? ToPolRegion() => Enum.GetNames<PolRegion>().Contains(Region) ? Enum.Parse<PolRegion>(Region) : null;
    }

    /// <summary>The signed list of builds the mirror publishes.</summary>
    public sealed record MirrorBuilds(int Format, DateTimeOffset Published, IReadOnlyList<MirrorBuild> Builds)
    {
        /// <summary>
        /// This throws on a bad header or on any bad entry. One bad entry rejects the whole list.
        /// </summary>
        public static MirrorBuilds FromBytes(ReadOnlySpan<byte> data)
        {
            var set = MirrorJson.Unpack<MirrorBuilds>(data);
            if (set.Format != 1 || set.Builds == null || set.Published == default)
                throw new InvalidDataException("mirror build list has a bad header");
            // The pattern also catches a null entry. Each build needs a region PolRegion knows, a
            // non-blank version and three SHA-256 digests.
            foreach (var build in set.Builds)
                if (build is not { Version: var v } || build.ToPolRegion() == null || MirrorJson.Blank(v)
                    || !MirrorJson.IsSha256(build.PolExe) || !MirrorJson.IsSha256(build.PolExeLaa) || !MirrorJson.IsSha256(build.Polcore))
                    throw new InvalidDataException("mirror build list has a bad entry");
            return set;
        }

        /// <summary>Opens and reads one blob under the keys this copy trusts; null when there is none or it won't read.</summary>
        public static MirrorBuilds? FromSigned(ReadOnlySpan<byte> blob, IReadOnlyDictionary<string, System.Security.Cryptography.ECDsa> trusted)
        {
            if (!SignedBlob.TryOpen(blob, trusted, out var body)) return null;
            try { return FromBytes(body); }
            catch (InvalidDataException) { return null; }
        }

        public byte[] ToBytes() => MirrorJson.Pack(this);
    }
}

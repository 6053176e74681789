using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using Provenance.Common.Logging;

namespace Provenance.Common.Mirror
{
    /// <summary>
    /// A signed record of one release of Provenance, published beside the release's package as its
    /// .sig file. It names the package, its size and its SHA-256, so that a package the updater has
    /// downloaded can be checked as genuine before it is used.
    /// </summary>
    public sealed record AppRelease(
        int Format,
        string Kind,
        string AppId,
        string Channel,
        string Version,
        string FileName,
        long Size,
        string Sha256,
        DateTimeOffset Published)
    {
        /// <summary>
        /// FromBytes accepts only this exact kind, so a statement of another kind signed by the
        /// same key can't pass as a release.
        /// </summary>
        public const string ReleaseKind = "app-release";

        /// <summary>The app id and the channel ids, lower case as the update feed writes them.</summary>
        public const string App = "Provenance", Stable = "stable", Beta = "beta";

        /// <summary>The largest signature+statement that will be accepted; a release statement never needs more.</summary>
        public const int MaxBytes = 65536;

        /// <summary>Reads a statement's body; throws InvalidDataException where a field is bad.</summary>
        public static AppRelease FromBytes(ReadOnlySpan<byte> data)
        {
            var release = MirrorJson.Unpack<AppRelease>(data);
            // Format has to be exactly 1, and the size at least one byte. A default Published,
            // meaning missing from the JSON, is refused too.
            if (release.Format != 1 || release.Kind != ReleaseKind
                || MirrorJson.Blank(release.AppId) || MirrorJson.Blank(release.Channel)
                || MirrorJson.Blank(release.Version) || MirrorJson.Blank(release.FileName)
                || release.Size <= 0 || !MirrorJson.IsSha256(release.Sha256) || release.Published == default)
                throw new InvalidDataException("app release statement has a bad field");
            return release;
        }

        /// <summary>The package name for a release, here so both ends agree.</summary>
        public static string PackageName(string version, string channel) => $"{App}-{version}-{channel}-full.nupkg";

        /// <summary>The statement's file name for the package named packageName.</summary>
        public static string StatementName(string packageName) => packageName + ".sig";

        public byte[] ToBytes() => MirrorJson.Pack(this);

        /// <summary>Opens and reads one blob under the keys this copy trusts; null when there is none or it won't read.</summary>
        public static AppRelease? FromSigned(ReadOnlySpan<byte> blob, IReadOnlyDictionary<string, ECDsa> trusted)
        {
            // The size cap is checked before TryOpen, so an oversized blob is never verified at
            // all.
            if (blob.Length > MaxBytes || !SignedBlob.TryOpen(blob, trusted, out var body)) return null;
            try { return FromBytes(body); }
            catch (InvalidDataException) { return null; }
        }

        /// <summary>
        /// The reason the statement and the downloaded package aren't to be trusted, or null where they are.
        /// assetVersion, assetFileName and assetIsFull are what the feed says about the downloaded file;
        /// the statement is what was signed. The file has to be the release's and unchanged, and its
        /// channel one this copy takes: stable always, beta only where the installed copy is a prerelease.
        /// </summary>
        public static string? Check(ReadOnlySpan<byte> blob, IReadOnlyDictionary<string, ECDsa> trusted,
            bool installedIsPrerelease, string assetVersion, string assetFileName, bool assetIsFull, string? packagePath)
        {
            // This is the same cap FromSigned applies, checked first for the same reason.
            if (blob.Length > MaxBytes) return $"the statement is {blob.Length} bytes, over the {MaxBytes} allowed";
            if (!SignedBlob.TryOpen(blob, trusted, out var body))
                return "the statement isn't signed by a key this copy trusts (key id " + (SignedBlob.KeyId(blob) ?? "unreadable") + ")";
            AppRelease release;
            try { release = FromBytes(body); }
            catch (InvalidDataException ex) { return "the statement doesn't read: " + ex.Message; }

            if (release.AppId != App) return "the statement is for " + release.AppId + ", not Provenance";
            if (!assetIsFull) return assetFileName + " isn't a full package";
            // The expected name is built from the feed's version and the signed channel. Version
            // 1.2.0 on stable gives "Provenance-1.2.0-stable-full.nupkg". Both the signed name and
            // the feed's name must equal it, compared ordinally.
            var expected = PackageName(assetVersion, release.Channel);
            if (!string.Equals(release.FileName, assetFileName, StringComparison.Ordinal) || !string.Equals(assetFileName, expected, StringComparison.Ordinal))
                return $"the statement names {release.FileName} and the feed {assetFileName}, where version {assetVersion} on {release.Channel} is {expected}";
            if (!string.Equals(release.Version, assetVersion, StringComparison.Ordinal))
                return "the statement is for " + release.Version + ", the feed offers " + assetVersion;
            // Any channel other than stable or beta is refused, whatever the installed copy is.
            if (release.Channel != Stable && !(installedIsPrerelease && release.Channel == Beta))
                return "the statement is for the " + release.Channel + " channel, which this copy doesn't take";

            // The package is opened only after the statement itself has passed every check.
            if (packagePath == null || !File.Exists(packagePath)) return (packagePath ?? release.FileName) + " isn't there";
            try
            {
                using var stream = new FileStream(packagePath, FileMode.Open, FileAccess.Read, FileShare.Read);
                // The size is compared before hashing, so a file of the wrong length is refused
                // without being read through.
                if (stream.Length != release.Size) return $"{release.FileName} is {stream.Length} bytes, the statement says {release.Size}";
                // The hash is lower-case hex and compared ordinally, so a digest written in upper
                // case won't match.
                var hash = Convert.ToHexStringLower(SHA256.HashData(stream));
                if (hash != release.Sha256) return $"{release.FileName} has SHA-256 {hash}, the statement says {release.Sha256}";
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return packagePath + " can't be read: " + e.Message; }
            return null;
        }
    }
}

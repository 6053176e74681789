using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace Provenance.Common.Mirror;

/// <summary>
/// The trust boundary's wrapper format (ADR-0128): a signed object in the mirror is exactly
/// "PXM1" · u8 key-id length · key id (ASCII) · u16 signature length · IEEE P1363 ECDSA
/// signature · payload. The payload is signed raw — never re-serialized — so a valid signature
/// proves the exact bytes were published wholesale by a pinned key.
/// </summary>
public static class SignedBlob
{
    private static readonly byte[] Magic = "PXM1"u8.ToArray();

    /// <summary>Wrap a signed payload.</summary>
    public static byte[] Wrap(string keyId, ReadOnlySpan<byte> signature, ReadOnlySpan<byte> payload)
    {
        byte[] kid = Encoding.ASCII.GetBytes(keyId);
        // The length must fit its one-byte field. Zero is refused because TryOpen rejects a
        // zero-length key id.
        if (kid.Length is 0 or > 255) throw new ArgumentException("key id must be 1..255 ASCII bytes", nameof(keyId));
        if (signature.Length > ushort.MaxValue) throw new ArgumentException("signature too long", nameof(signature));
        var blob = new byte[Magic.Length + 1 + kid.Length + 2 + signature.Length + payload.Length];
        var span = blob.AsSpan();
        Magic.CopyTo(span);
        int at = Magic.Length;
        blob[at++] = (byte)kid.Length;
        kid.CopyTo(span[at..]);
        at += kid.Length;
        // Little-endian, matching ReadUInt16LittleEndian in TryOpen.
        BinaryPrimitives.WriteUInt16LittleEndian(span[at..], (ushort)signature.Length);
        at += 2;
        signature.CopyTo(span[at..]);
        // The payload carries no length; it runs to the end of the blob.
        payload.CopyTo(span[(at + signature.Length)..]);
        return blob;
    }

    /// <summary>
    /// Verify a wrapped blob against the pinned trusted keys and unwrap it. False (payload empty)
    /// when malformed, when the key id is not pinned, or when the signature does not verify —
    /// the caller then ignores the blob. A trust failure is never partially served.
    /// </summary>
    public static bool TryOpen(ReadOnlySpan<byte> blob, IReadOnlyDictionary<string, ECDsa> trusted,
        out byte[] payload)
    {
        // Every false return leaves payload empty.
        payload = Array.Empty<byte>();
        try
        {
            // Requires the magic plus the key-id length byte.
            if (blob.Length < Magic.Length + 1 || !blob[..Magic.Length].SequenceEqual(Magic)) return false;
            int at = Magic.Length;
            int kidLength = blob[at++];
            // Requires the key id plus the two-byte signature length.
            if (kidLength == 0 || blob.Length < at + kidLength + 2) return false;
            string kid = Encoding.ASCII.GetString(blob.Slice(at, kidLength));
            at += kidLength;
            int sigLength = BinaryPrimitives.ReadUInt16LittleEndian(blob[at..]);
            at += 2;
            // Only a 64-byte signature is accepted, although Wrap allows up to 65535 bytes.
            if (sigLength != 64 || blob.Length < at + sigLength) return false;
            ReadOnlySpan<byte> signature = blob.Slice(at, sigLength);
            // Everything after the signature is the signed payload, and it may be empty.
            ReadOnlySpan<byte> body = blob[(at + sigLength)..];
            if (!trusted.TryGetValue(kid, out var key)) return false;
            if (!key.VerifyData(body, signature, HashAlgorithmName.SHA256)) return false;
            // Copied only after verification, so a failed blob never exposes its bytes.
            payload = body.ToArray();
            return true;
        }
        catch (Exception)
        {
            return false; // never trust what did not parse and verify
        }
    }

    /// <summary>The key id a blob claims, without verifying it — diagnostics only, never trust.</summary>
    public static string? KeyId(ReadOnlySpan<byte> blob)
    {
        if (blob.Length < Magic.Length + 1 || !blob[..Magic.Length].SequenceEqual(Magic)) return null;
        int kidLength = blob[Magic.Length];
        // Index Magic.Length is safe because the first check guarantees that byte exists.
        if (kidLength == 0 || blob.Length < Magic.Length + 1 + kidLength) return null;
        var kid = blob.Slice(Magic.Length + 1, kidLength);
        foreach (byte b in kid)
            if (b is < 0x21 or > 0x7E) return null; // not printable ASCII
        return Encoding.ASCII.GetString(kid);
    }
}

using System.Security.Cryptography;

namespace Provenance.Common.Mirror;

/// <summary>
/// The keys a mirror's index is signed with. The private keys are not in this repository; what the viewer
/// trusts is the public keys below.
/// </summary>
public static class MirrorKeys
{
    /// <summary>
    /// Build the viewer's trust table: the published keys, minus the revoked ones.
    /// </summary>
    /// <param name="table">The public keys, and the key each one is known by.</param>
    /// <param name="revoked">The keys that may not verify, whatever else signed.</param>
    public static IReadOnlyDictionary<string, ECDsa> TrustedFrom(IEnumerable<(string Id, string Spki)> table, IEnumerable<string> revoked)
    {
        // Revoked ids are matched ordinally, and one that is absent from the table is ignored.
        var none = revoked.ToHashSet(StringComparer.Ordinal);
        var trusted = new Dictionary<string, ECDsa>(StringComparer.Ordinal);
        foreach (var (id, spki) in table)
        {
            // Revocation is checked before import, so a revoked entry that no longer imports is
            // skipped rather than fatal.
            if (none.Contains(id)) continue;
            // Trusted is a static initializer placed after BuiltIn and Revoked and must stay
            // there. A throw here surfaces as a TypeInitializationException on first use of
            // MirrorKeys.
            var key = TryImport(spki) ?? throw new InvalidOperationException($"The built-in mirror key {id} doesn't import.");
            if (!trusted.TryAdd(id, key)) throw new InvalidOperationException($"The built-in mirror key {id} is in the table twice.");
        }
        return trusted;
    }

    /// <summary>
    /// Read one of the published keys from its base64 SubjectPublicKeyInfo. Null for a key that doesn't
    /// import, or one on the wrong curve.
    /// </summary>
    public static ECDsa? TryImport(string? spkiBase64)
    {
        if (string.IsNullOrEmpty(spkiBase64)) return null;
        ECDsa? ecdsa = null;
        try
        {
            ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(spkiBase64), out _);
            // Only the P-256 named-curve OID passes. A curve given by explicit parameters has no
            // OID and is refused.
            if (ecdsa.KeySize == 256 && ecdsa.ExportParameters(false).Curve.Oid?.Value == "1.2.840.10045.3.1.7") return ecdsa;
        }
        catch { }
        // Bad base64 or a bad SPKI also ends up here, and the key is disposed on every refusal.
        ecdsa?.Dispose();
        return null;
    }

    /// <summary>
    /// The keys a viewer ships trusting, in order of age. A viewer trusts every one, so that a signing key
    /// can be replaced — because one can leak — without shipping a new viewer first.
    /// </summary>
    public static IReadOnlyList<(string Id, string Spki)> BuiltIn { get; } =
    [
        ("p1", "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEDMVslMw+4fOgIfdSs2YCrVenuSb8kUxlN5WGNHtCE0DJ3nf0fb/y3y78UjvHXVI7zMZnIaV4bgnToz1bz4RSHA=="),
        ("r1", "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEW9Q20UAitUfOYs1yhejMmDcvz61LonO+qlaprWNT4a2uGYf9X6tg4y4wxSccGD1d53p3jtcj9+R4JCg3iD3jTw=="),
    ];

    /// <summary>Keys the viewer trusts no more. The deployed list — built INTO the viewer, so the CDN
    /// cannot switch it off.</summary>
    public static IReadOnlyList<string> Revoked { get; } = [];

    /// <summary>The keys the viewer trusts: the built-in ones, minus the revoked ones.</summary>
    public static IReadOnlyDictionary<string, ECDsa> Trusted { get; } =
        TrustedFrom(BuiltIn, Revoked);
}

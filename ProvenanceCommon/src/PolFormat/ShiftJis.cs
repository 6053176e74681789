using System.Text;

namespace Provenance.Common.PolFormat;

/// <summary>
/// Lengths in Shift-JIS (code page 932), the byte encoding of the game's strings.
/// </summary>
public static class ShiftJis
{
    /// <summary>The encoding itself; what it cannot spell is dropped.</summary>
    static readonly Encoding Strict = Encoding.GetEncoding(932,
        new EncoderReplacementFallback(""), DecoderFallback.ReplacementFallback);

    /// <summary>
    /// For <b>counting only, never putting bytes</b>: its fallback maps what CP932 cannot spell to
    /// "??".
    /// </summary>
    static readonly Encoding Counting = Encoding.GetEncoding(932,
        new EncoderReplacementFallback("??"), DecoderFallback.ReplacementFallback);

    /// <summary>Bytes, carriage returns excluded.</summary>
    public static int ByteCount(string text) => Counting.GetByteCount(text.Replace("\r", ""));

    /// <summary>Whether any character outside a surrogate pair encodes to two bytes.</summary>
    public static bool HasDoubleByte(string text) => text.Any(c =>
        !char.IsSurrogate(c) && Strict.GetByteCount([c]) == 2);

    /// <summary>
    /// As much of <c><paramref name="text"/></c> as fits in <c><paramref name="bytes"/></c>, cut
    /// between characters so a surrogate pair is never torn. Carriage returns cost nothing.
    /// </summary>
    public static string Fit(string text, int bytes)
    {
        int used = 0, i = 0;
        while (i < text.Length)
        {
            var span = char.IsSurrogatePair(text, i) ? 2 : 1;
            var n = text.ToCharArray(i, span);
            // Characters CP932 can't spell cost 2, the same as "??", so this agrees with
            // ByteCount.
            var cost = text[i] == '\r' ? 0 : Counting.GetByteCount(n);
            // The cut stops at the first character that doesn't fit. For "aあb" with 2 bytes it
            // returns "a", and a negative budget returns "".
            if (used + cost > bytes) break;
            used += cost; i += span;
        }
        return text[..i];
    }
}

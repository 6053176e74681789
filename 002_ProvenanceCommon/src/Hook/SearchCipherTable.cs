using System.Numerics;

namespace Provenance.Common.Hook;

/// <summary>The start values <see cref="SearchCipher"/> keys from: Blowfish's, the 18 words of P and
/// then the 1024 of the four S-boxes, which are the hexadecimal digits of pi's fraction, in order.</summary>
internal static class SearchCipherTable
{
    /// <summary>1042 words: 8336 hex digits of pi after the point, eight to a word.</summary>
    public static readonly uint[] Words = PiWords(18 + 1024);

    /// <summary>Pi by Machin's formula, 16 atan(1/5) - 4 atan(1/239), in fixed point with 64 bits
    /// more than the words need, so the truncation of each term stays below the last word.</summary>
    private static uint[] PiWords(int count)
    {
        var bits = (count * 32) + 64;
        var one = BigInteger.One << bits;
        var fraction = ((16 * ArcTan(5, one)) - (4 * ArcTan(239, one)) - (3 * one)) >> 64;
        var words = new uint[count];
        for (var i = count - 1; i >= 0; i--)
        {
            words[i] = (uint)(fraction & uint.MaxValue);
            fraction >>= 32;
        }
        return words;
    }

    /// <summary>atan(1/x) scaled by <paramref name="one"/>: 1/x - 1/3x^3 + 1/5x^5 - ...</summary>
    private static BigInteger ArcTan(int x, BigInteger one)
    {
        var power = one / x;
        var sum = power;
        var squared = x * x;
        for (var n = 3; !power.IsZero; n += 2)
        {
            power /= squared;
            sum += (n % 4 == 1 ? 1 : -1) * (power / n);
        }
        return sum;
    }
}

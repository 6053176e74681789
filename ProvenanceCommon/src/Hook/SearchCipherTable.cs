using System.Numerics;

namespace Provenance.Common.Hook;

/// <summary>The start values of <see cref="SearchCipher"/>: Blowfish's, the hexadecimal digits of pi's fraction
/// (0x243F6A88, 0x85A308D3, ...), 18 words of P-array then four 256-word S-boxes.</summary>
internal static class SearchCipherTable
{
    private const int Count = 18 + 4 * 256;

    /// <summary>Worked out once, on first use; <see cref="SearchCipher"/> copies what it changes.</summary>
    public static uint[] Words => Table.Value;

    private static readonly Lazy<uint[]> Table = new(Compute);

    /// <summary>pi = 16 atan(1/5) - 4 atan(1/239) (Machin), in fixed point with 64 guard bits.</summary>
    private static uint[] Compute()
    {
        int bits = Count * 32 + 64;
        BigInteger one = BigInteger.One << bits;
        BigInteger pi = 16 * ArcTanInverse(5, one) - 4 * ArcTanInverse(239, one);
        BigInteger fraction = (pi - 3 * one) >> 64;
        var words = new uint[Count];
        for (var i = Count - 1; i >= 0; i--)
        {
            words[i] = (uint)(fraction & uint.MaxValue);
            fraction >>= 32;
        }
        return words;
    }

    /// <summary>atan(1/x) scaled by <paramref name="one"/>: the sum of (-1)^k / ((2k+1) x^(2k+1)).</summary>
    private static BigInteger ArcTanInverse(int x, BigInteger one)
    {
        BigInteger power = one / x, sum = power, xx = x * x;
        for (var k = 1; !power.IsZero; k++)
        {
            power /= xx;
            BigInteger term = power / (2 * k + 1);
            sum += k % 2 == 0 ? term : -term;
        }
        return sum;
    }
}

using System;
using System.Collections.Generic;
using System.IO;

namespace Provenance.Common.PolFormat;

/// <summary>
/// Reader for the StringTable.bin single-file PEX asset.
/// Header: 16-byte PEX header (magic, LE32 data_size, padding)
/// followed by an LE bitstream with the compressed payload.
/// From byte 16 on, the decoded payload holds consecutive string records
/// [u16 size][u16 code][null-terminated UTF-16LE].
/// </summary>
public static class PolStringTable
{
    /// <summary>String code of the agreement notice.</summary>
    public const int AgreementNotice = 0x7011;
    /// <summary>String code of the agreement text.</summary>
    public const int AgreementText = 0x7012;
    /// <summary>String code of the agreement's article 8.</summary>
    public const int AgreementArticle8 = 0x7013;

    /// <summary>Code (word at +2) -> UTF-16 string. Null on malformed data or when no table is found.</summary>
    public static IReadOnlyDictionary<int, string>? Load(string viewerDir)
    {
        string[] candidates =
        [
            Path.Combine(viewerDir, "viewer", "data", "common", "StringTable.bin"),
            Path.Combine(viewerDir, "data", "common", "StringTable.bin"),
        ];
        foreach (string path in candidates)
        {
            try
            {
                if (!File.Exists(path))
                    continue;
                byte[]? raw = Unpex(File.ReadAllBytes(path));
                // The first existing file decides, and a failed decode does not try the other
                // candidate.
                return raw == null ? null : Table(raw);
            }
            catch { return null; }
        }
        return null;
    }

    public static byte[]? Unpex(byte[] d)
    {
        if (d.Length < 16 || d[0] != (byte)'P' || d[1] != (byte)'E' || d[2] != (byte)'X' || d[3] != 0)
            return null;
        int n = BitConverter.ToInt32(d, 4);
        if (n <= 0 || n > 64 << 20)
            return null;
        // The 4096 leading zeros act as the initial window, so early back-references read zeros.
        var o = new byte[4096 + n];
        int p = 4096,
            e = 4096 + n;
        long bit = 0,
            bits = (d.Length - 16) * 8L;
        int Read(int k)
        {
            int v = 0;
            for (int j = 0; j < k; j++, bit++)
            {
                if (bit >= bits)
                    throw new InvalidDataException("StringTable.bin ends early");
                // Bits are read least significant first, and each field is built low bit first.
                v |= ((d[16 + (int)(bit >> 3)] >> (int)(bit & 7)) & 1) << j;
            }
            return v;
        }
        while (p < e)
            if (Read(1) == 0)
                o[p++] = (byte)Read(8);
            else
            {
                // A back-reference copies 2 to 17 bytes from p-4096+o2. With o2=4095 the source is
                // one byte back, and copying byte by byte lets a run repeat itself.
                int o2 = Read(12),
                    l = Read(4) + 2;
                for (int i = 0; i < l && p < e; i++, p++)
                    o[p] = o[p - 4096 + o2];
            }
        return o.AsSpan(4096, n).ToArray();
    }

    /// <summary>Indexes the size-prefixed string records that follow the first 16 bytes of the decoded buffer.</summary>
    public static Dictionary<int, string> Table(byte[] raw)
    {
        Dictionary<int, string> d = new();
        int i = 16;
        while (i + 4 <= raw.Length)
        {
            int n = BitConverter.ToUInt16(raw, i),
                c = BitConverter.ToUInt16(raw, i + 2);
            // A zero size would never advance i.
            if (n == 0 || i + n > raw.Length)
                break;
            // Only whole UTF-16 units are decoded: n=11 gives 6 bytes, which is 3 chars.
            var s = System.Text.Encoding.Unicode.GetString(raw, i + 4, (n - 4) & ~1);
            int z = s.IndexOf('\0');
            // A repeated code keeps the last record's text.
            d[c] = z < 0 ? s : s[..z];
            i += n;
        }
        return d;
    }
}

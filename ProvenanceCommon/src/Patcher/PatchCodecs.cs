/*
 * Turns downloaded update data into finished files. DecodeSlc picks a decoder by type byte: 3 is
 * zlib, 1 is a plain copy, and any other value is LZSS. ApplyOlc rebuilds a file from a delta and
 * the old file. LZSS and deltas share Decode, which reads flagged tokens from a BitReader and
 * writes them through a Window that keeps the last 64 KiB for back references. Every path stops
 * with InvalidDataException once the output would pass maxLength.
 */
using System.IO.Compression;

namespace Provenance.Common.Patcher;

public static class PatchCodecs
{
	public static void DecodeSlc(byte type, string tmp, string output, long maxLength, CancellationToken ct)
	{
		using FileStream src = new FileStream(tmp, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, FileOptions.SequentialScan);
		using FileStream dst = new FileStream(output, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024);
		
		if (type == 3)
		{
			using ZLibStream zlib = new ZLibStream(src, CompressionMode.Decompress);
			CappedCopy(zlib, dst, maxLength, ct);
		}
		else if (type == 1)
		{
			CappedCopy(src, dst, maxLength, ct);
		}
		else
		{
			Lzss(src, dst, ct, maxLength);
		}
	}

	/* Copies at most maxLength bytes and then gives up, for the raw and zlib types.
	 * The LZSS decoder checks its window against that as it goes. */
	private static void CappedCopy(Stream src, Stream dst, long maxLength, CancellationToken ct)
	{
		byte[] buffer = new byte[1024 * 1024];
		long total = 0;

		int read;

		while ((read = src.Read(buffer, 0, buffer.Length)) > 0)
		{
			ct.ThrowIfCancellationRequested();

			// The check runs after adding the chunk, so output of exactly maxLength passes, and a
			// chunk that goes past it throws before it is written.
			if ((total += read) > maxLength)
			{
				throw new InvalidDataException("The update data is larger than the file it should make.");
			}

			dst.Write(buffer, 0, read);
		}
	}
	
	public static void Lzss(Stream src, Stream dst, CancellationToken ct, long maxLength = long.MaxValue)
	{
		Decode(new BitReader(src), new Window(dst, maxLength), null, ct);
	}

	public static void ApplyOlc(string delta, string baseFile, string output, long maxLength, CancellationToken ct)
	{
		using FileStream patch = new FileStream(delta, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, FileOptions.SequentialScan);
		using FileStream basis = new FileStream(baseFile, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024);
		using FileStream dst = new FileStream(output, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024);
		
		Decode(new BitReader(patch), new Window(dst, maxLength), basis, ct);
	}

	private static void Decode(BitReader bits, Window win, Stream? bas, CancellationToken ct)
	{
		byte[] chunk = new byte[256];

		while (bits.More)
		{
			// A 0 flag means an 8-bit literal. Without a base file, a 1 flag means a back
			// reference. With a base file, a second bit picks a back reference (0) or a copy from
			// the base (1).
			if (bits.Read(1) == 0)
			{
				win.Put((byte)bits.Read(8));
			}
			else if (bas == null || bits.Read(1) == 0)
			{
				int dist = (int)bits.Read(16);
				int len = (int)bits.Read(8);

				win.CopyBack(dist, len);
			}
			else
			{
				// The offset is a signed 16-bit value taken from the current output position. For
				// example, 0xFFFF is -1, so at position 100 the copy starts at base byte 99. The
				// 8-bit length is at most 255, which fits in chunk.
				int off = unchecked((short)bits.Read(16));
				int len = (int)bits.Read(8);

				long from = win.Position + off;

				if (from < 0 || from + len > bas.Length)
				{
					throw new InvalidDataException("The update delta points outside the old file.");
				}

				bas.Position = from;
				bas.ReadExactly(chunk, 0, len);

				for (int i = 0; i < len; i++)
				{
					win.Put(chunk[i]);
				}
			}

			// This only fires when Position lands exactly on a 1 MiB multiple, and a copy can step
			// over that point, so cancellation is checked now and then rather than every megabyte.
			if ((win.Position & (1024L * 1024 - 1)) == 0)
			{
				ct.ThrowIfCancellationRequested();
			}
		}

		// Writes whatever is left in the output buffer, which would otherwise be lost.
		win.Flush();
	}

	/* LSB first within each byte. */
	private sealed class BitReader
	{
		private Stream _src;

		private readonly long _total;
		private long _pos;

		private int _cur;
		private int _left;

		public BitReader(Stream s)
		{
			_src = s;

			// The header is a little-endian count of bits, not bytes. More compares it against
			// bits consumed, so padding bits in the last byte are never read.
			_total = new BinaryReader(_src).ReadUInt32();
		}

		public bool More => _pos < _total;

		public uint Read(int n)
		{
			uint v = 0;

			for (int i = 0; i < n; i++)
			{
				if (_left == 0)
				{
					int b = _src.ReadByte();

					if (b < 0)
					{
						throw new InvalidDataException("The update data ended early.");
					}

					_cur = b;
					_left = 8;
				}

				// Values are also built low bit first. For example, three bits from byte 0b110
				// read as 0, 1, 1 and give 6.
				v |= (uint)((_cur & 1) << i);

				_cur >>= 1;
				_left--;
			}

			_pos += n;

			return v;
		}
	}

	private sealed class Window
	{
		private Stream _dst;

		private readonly long _maxLength;

		private const int Size = 65536;
		private const int Mask = Size - 1;

		private readonly byte[] _ring;
		private readonly byte[] _out;
		private int _fill;

		public long Position {get; private set; }

		public Window(Stream dst, long maxLength)
		{
			_dst = dst;
			_maxLength = maxLength;

			_ring = new byte[Size];
			_out = new byte[Size];
		}

		public void Put(byte b)
		{
			// Every byte goes through Put, so back references and base copies are also held to the
			// cap.
			if (Position >= _maxLength)
			{
				throw new InvalidDataException("The update data is larger than the file it should make.");
			}

			_ring[Position & Mask] = b;
			Position++;

			_out[_fill++] = b;

			if (_fill == _out.Length)
			{
				Flush();
			}
		}

		public void CopyBack(int dist, int len)
		{
			// A distance of 1 with a length of 5 repeats the last byte five times, because each
			// Put moves Position forward one byte.
			if (dist <= 0 || dist > Position || dist > Size)
			{
				throw new InvalidDataException("The update data refers back too far.");
			}

			for (int i = 0; i < len; i++)
			{
				Put(_ring[(Position - dist) & Mask]);
			}
		}

		public void Flush()
		{
			_dst.Write(_out, 0, _fill);
			_fill = 0;
		}
	}
}

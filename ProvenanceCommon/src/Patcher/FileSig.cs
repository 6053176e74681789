using System.Security.Cryptography;

namespace Provenance.Common.Patcher;

/// <summary>
/// Cheap fingerprint for "is this the file I think it is".
/// </summary>
public readonly record struct FileSig(int Sum, int Md5Word, long Length)
{
	/// <summary>
	/// One streaming pass over the file, for reading only.
	/// </summary>
	public static FileSig Of(string path, CancellationToken ct = default)
	{
		using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, FileOptions.SequentialScan);
		return Of(fs, ct);
	}

	public static FileSig Of(Stream s, CancellationToken ct = default)
	{
		using var md5 = IncrementalHash.CreateHash(HashAlgorithmName.MD5);
		// The 1 MiB pooled buffer is returned in finally, even on cancellation. Rent may hand back
		// a larger array, and the loop uses it whole.
		var buf = System.Buffers.ArrayPool<byte>.Shared.Rent(1 << 20);
		try
		{
			int sum = 0, n;
			long len = 0;
			while ((n = s.Read(buf, 0, buf.Length)) > 0)
			{
				ct.ThrowIfCancellationRequested();
				md5.AppendData(buf, 0, n);
				// Bytes add as signed values and wrap on overflow: 0xFF adds -1 and 0x7F adds 127.
				for (var i = 0; i < n; i++) sum += (sbyte)buf[i];
				len += n;
			}
			// Md5Word is the first four digest bytes, read in machine byte order.
			return new FileSig(sum, BitConverter.ToInt32(md5.GetHashAndReset(), 0), len);
		}
		finally { System.Buffers.ArrayPool<byte>.Shared.Return(buf); }
	}
}

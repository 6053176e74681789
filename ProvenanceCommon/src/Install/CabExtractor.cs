/*
 * Extracts a cabinet through the Windows FDI functions. Run registers these instance methods as
 * callbacks, and FDICopy drives them. Open always opens the cabinet file, whatever name FDI asks
 * for. Read and Seek serve that file. Notify asks targetFor where each file goes and opens a
 * stream there. Write streams the decompressed bytes into it, and the close notification stamps
 * the file's time and closes it. Handles are small integers keyed into _open. A callback's first
 * exception is kept in _error, and Run rethrows it once FDICopy returns.
 */
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using Provenance.Common.Win32;

namespace Provenance.Common.Install;

/// <summary>Reads a cabinet with Windows itself, streaming each file straight to disk.</summary>
internal sealed class CabExtractor
{
	/// <summary>
	/// Returns zero on failure instead of throwing, because an exception can't cross back into
	/// unmanaged code; FDI takes zero as out of memory.
	/// </summary>
	static readonly FnAlloc Alloc = cb => { try { return Marshal.AllocHGlobal(cb); } catch { return nint.Zero; } };
	static readonly FnFree Free = Marshal.FreeHGlobal;

	const int FdintCopyFile = 2, FdintCloseFileInfo = 3, FdintNextCabinet = 4;

	/// <summary>
	/// Handles start at 1, so a real handle is never 0 or -1, the values the callbacks use for skip
	/// and failure.
	/// </summary>
	readonly Dictionary<int, FileStream> _open = new();
	/// <summary>
	/// Holds only output files, so the close notification can tell them apart from handles on the
	/// cabinet itself.
	/// </summary>
	readonly Dictionary<int, string> _outputs = new();
	int _next = 1;
	/// <summary>
	/// Only the first failure is kept, because later callbacks often fail as a result of it.
	/// </summary>
	Exception? _error;

	/// <summary>
	/// Shared by Read and Write and grown on demand; for example, a 100000-byte request replaces
	/// the 65536-byte buffer and it stays that size.
	/// </summary>
	byte[] _buf = new byte[64 * 1024];

	public static void Extract(string cabPath, Func<string, string?> targetFor, Action<long>? written, CancellationToken ct)
	{
		new CabExtractor(cabPath, targetFor, written, ct).Run();
	}

	readonly string _cabPath;
	readonly Func<string, string?> _targetFor;
	readonly Action<long>? _written;
	readonly CancellationToken _ct;

	public CabExtractor(string cabPath, Func<string, string?> targetFor, Action<long>? written, CancellationToken ct)
	{
		_cabPath = cabPath;
		_targetFor = targetFor;
		_written = written;
		_ct = ct;
	}

	void Run()
	{
		var read = new FnRead(Read);
		var write = new FnWrite(Write);
		var open = new FnOpen(Open);
		var close = new FnClose(Close);
		var seek = new FnSeek(Seek);
		var progress = new FnNotify(Notify);

		// Receives FDI's error record; its first int is the error code quoted when FDICopy fails.
		var erf = Marshal.AllocHGlobal(16);
		var fdi = nint.Zero;
		try
		{
			fdi = Cabinet.FDICreate(Alloc, Free, open, read, write, close, seek, -1, erf);
			if (fdi == nint.Zero)
				throw Shown.Mark(new InvalidOperationException("Windows couldn't start unpacking the installer."));

			// A callback's exception is rethrown before cancellation or the bare failure code, so
			// the real cause wins.
			var ok = Cabinet.FDICopy(fdi, "provenance.cab", @"\", 0, progress, nint.Zero, nint.Zero);
			if (_error != null)
				ExceptionDispatchInfo.Capture(_error).Throw();
			_ct.ThrowIfCancellationRequested();
			if (!ok)
				throw new InvalidDataException($"{Path.GetFileName(_cabPath)} could not be extracted (cabinet error {Marshal.ReadInt32(erf)}).");
		}
		finally
		{
			if (fdi != nint.Zero)
				Cabinet.FDIDestroy(fdi);
			GC.KeepAlive((read, write, open, close, seek, progress)); //the cabinet may call back into these until it's destroyed
			Marshal.FreeHGlobal(erf);
			// Streams still open after a failure or cancellation are disposed here.
			foreach (var s in _open.Values) s.Dispose();
			_open.Clear();
		}
	}

	nint Add(FileStream s)
	{
		var h = _next++;
		_open[h] = s;
		return new IntPtr(h);
	}

	nint Open(string file, int oflag, int pmode)
	{
		//Callbacks run under unmanaged code, so an exception is kept for Run to rethrow and the cabinet is told the call failed.
		try { return Add(new FileStream(_cabPath, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024)); }
		catch (Exception ex) { _error ??= ex; return new IntPtr(-1); }
	}

	uint Read(nint hf, nint pv, uint cb)
	{
		try
		{
			if (_buf.Length < cb) _buf = new byte[cb];
			var n = _open[(int)hf].Read(_buf, 0, (int)cb);
			// Only the n bytes actually read are copied; n is 0 at the end of the file.
			Marshal.Copy(_buf, 0, pv, n);
			return (uint)n;
		}
		catch (Exception ex) { _error ??= ex; return uint.MaxValue; }
	}

	uint Write(nint hf, nint pv, uint cb)
	{
		if (_ct.IsCancellationRequested)
			return uint.MaxValue; //a failed write stops the cabinet; Run then reports the cancellation
		try
		{
			if (_buf.Length < cb) _buf = new byte[cb];
			Marshal.Copy(pv, _buf, 0, (int)cb);
			_open[(int)hf].Write(_buf, 0, (int)cb);
			_written?.Invoke(cb);
			return cb;
		}
		catch (Exception ex) { _error ??= ex; return uint.MaxValue; }
	}

	int Close(nint hf)
	{
		try
		{
			// An unknown handle still counts as a successful close.
			if (_open.Remove((int)hf, out var s))
				s.Dispose();
			return 0;
		}
		catch (Exception ex) { _error ??= ex; return -1; }
	}

	int Seek(nint hf, int dist, int seektype)
	{
		// FDI's seek types 0, 1 and 2 line up with SeekOrigin Begin, Current and End.
		try { return (int)_open[(int)hf].Seek(dist, (SeekOrigin)seektype); }
		catch (Exception ex) { _error ??= ex; return -1; }
	}

	nint Notify(int fdint, nint pfdin)
	{
		try
		{
			//Cancellation also stops the cabinet between files.
			if (_ct.IsCancellationRequested)
				return new IntPtr(-1);

			var n = Marshal.PtrToStructure<FdiNotification>(pfdin);
			switch (fdint)
			{
				case FdintCopyFile:
				{
					var target = _targetFor(Marshal.PtrToStringAnsi(n.psz1) ?? "");
					if (target == null)
						return nint.Zero; //let the cabinet skip the file

					Directory.CreateDirectory(Path.GetDirectoryName(target)!);
					// Without this, FileMode.Create would fail on a read-only file left by an
					// earlier install.
					if (File.Exists(target) && File.GetAttributes(target).HasFlag(FileAttributes.ReadOnly))
						File.SetAttributes(target, FileAttributes.Normal);

					var stream = new FileStream(target, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024);
					var h = Add(stream);
					_outputs[(int)h] = target;
					return h;
				}
				case FdintCloseFileInfo:
				{
					if (_outputs.Remove(n.hf.ToInt32()) && _open.TryGetValue(n.hf.ToInt32(), out var s))
					{
						if (DosTime(n.date, n.time) is { } stamp)
						{
							// Flushed first, so buffered bytes written out later can't overwrite
							// the stamped time.
							s.Flush();
							File.SetLastWriteTimeUtc(s.SafeFileHandle, stamp);
						}
					}
					Close(n.hf);
					// Returning 1 tells FDI the file was closed successfully.
					return new IntPtr(1);
				}
				case FdintNextCabinet:
					//A cabinet spanning several files is not expected, so it is reported here.
					_error ??= new InvalidDataException(Path.GetFileName(_cabPath) + " continues in another cabinet, which Provenance does not expect.");
					return new IntPtr(-1);
			}
			// Any other notification is acknowledged with 0.
			return nint.Zero;
		}
		catch (Exception ex) { _error ??= ex; return new IntPtr(-1); }
	}

	//The cabinet's DOS date and time fields, read as local time and converted to UTC; null where the fields are not a valid date.
	static DateTime? DosTime(ushort date, ushort time)
	{
		try
		{
			// Seconds are stored halved, so a low field of 29 gives 58 seconds; a month or day of
			// 0 throws and yields null.
			return DateTime.SpecifyKind(
				new DateTime(1980 + ((date >> 9) & 0x7F), (date >> 5) & 0x0F, date & 0x1F, (time >> 11) & 0x1F, (time >> 5) & 0x3F, (time & 0x1F) * 2, DateTimeKind.Unspecified) - TimeZoneInfo.Local.GetUtcOffset(DateTime.Now),
				DateTimeKind.Utc);
		}
		catch (ArgumentOutOfRangeException) { return null; }
	}
}

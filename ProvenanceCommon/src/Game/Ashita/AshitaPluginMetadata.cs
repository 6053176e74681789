using System.Buffers.Binary;

namespace Provenance.Common.Game.Ashita;

/// <summary>
/// Reads declared metadata from an Ashita plugin without loading or executing
/// the plugin. Only the 32-bit x86 layout is read; any other binary is
/// rejected when it is loaded.
///
/// The getters examined here are the compiler's prologue, epilogue and
/// return-only shapes. Anything else is unknown, not a contradiction.
/// </summary>
internal sealed class AshitaPluginMetadata
{
	/// <summary>Sections the PE loader is permitted to describe.</summary>
	private const int MaxSections = 32;

	/// <summary>Metadata candidates examined before scanning stops.</summary>
	private const int MaxCandidates = 1024;

	/// <summary>Getter decisions cached for one inspection.</summary>
	private const int MaxRemembered = 65536;

	/// <summary>Exact-method work bound across all readable sections.</summary>
	private const long MaxScanned = 16L * 1024 * 1024;

	/// <summary>Section holds code.</summary>
	private const uint SectionCode = 0x20;

	/// <summary>Section holds initialized data.</summary>
	private const uint SectionData = 0x40;

	/// <summary>Section is executable.</summary>
	private const uint SectionExecute = 0x20000000;

	/// <summary>The x86 machine type.</summary>
	private const ushort MachineI386 = 0x14C;

	/// <summary>What a plugin's getter has been verified to return.</summary>
	private enum Shape
	{
		/// <summary>
		/// First member, so default(Shape) and the defaulted tuple that Decode returns both mean no
		/// match.
		/// </summary>
		None,
		Pointer,
		Double,
		Float,
		One,
		Zero,
	}

	private readonly PeFile pe;
	private readonly PeFile.Section[] code;
	/// <summary>
	/// Keyed by virtual address, and failed decodes are cached too, so each slot value is decoded
	/// at most once while there is room.
	/// </summary>
	private readonly Dictionary<ulong, (Shape shape, uint value)> getters = [];

	private AshitaPluginMetadata(PeFile pe)
	{
		this.pe = pe;
		// Either flag is enough to count a section as code for getter decoding.
		code = [.. pe.Sections.Where(s => (s.Flags & (SectionCode | SectionExecute)) != 0)];
	}

	/// <summary>Named exports and their RVAs.</summary>
	public IReadOnlyDictionary<string, uint> Exports => pe.Exports;

	/// <summary>Loads a 32-bit Ashita image; null for missing or non-PE files.</summary>
	public static AshitaPluginMetadata? Load(string path, long maxSize) =>
		From(PeFile.Load(path, maxSize, MaxSections));

	/// <summary>Same parser for size-checked bytes read by a caller.</summary>
	public static AshitaPluginMetadata? Parse(byte[] d) => From(PeFile.Parse(d, MaxSections));

	/// <summary>
	/// Both the machine type and the 32-bit optional header are required; a 64-bit or
	/// foreign-architecture image yields null.
	/// </summary>
	private static AshitaPluginMetadata? From(PeFile? pe) =>
		pe is not null && pe.Machine == MachineI386 && pe.Is32Bit ? new(pe) : null;

	/// <summary>A named export's declared double return, without executing it.</summary>
	public double? ExportedDouble(uint rva) => Double(pe.ImageBase + rva);

	/// <summary>
	/// The Ashita 4 <c>IPlugin</c> vtable (name, author, link, version, each
	/// returning a pointer, then <c>GetPriority</c>). Returns null when the
	/// shape is not there, which is what lets it be the marker where a plugin
	/// has no export, and lets a foreign module that merely contains the
	/// strings be rejected. The search is bounded while scanning exact methods.
	/// </summary>
	public (string name, string author, string link, double version)? Vtable()
	{
		// Each slot costs 4, so the 16 MiB budget allows about four million slot positions across
		// all data ranges.
		var work = MaxScanned;
		var candidates = 0;
		foreach (var (start, end) in DataRanges())
		{
			// A candidate needs five consecutive 4-byte slots, and only 4-byte-aligned offsets are
			// tried.
			for (var o = start; o + 20 <= end; o += 4)
			{
				if ((work -= 4) < 0)
					return null;
				var methods = new[] { PeFile.U32(pe.Bytes, o), PeFile.U32(pe.Bytes, o + 4), PeFile.U32(pe.Bytes, o + 8), PeFile.U32(pe.Bytes, o + 12), PeFile.U32(pe.Bytes, o + 16) };
				// The first four slots must return a pointer and the fifth a floating-point
				// constant, fld1 or fldz; the fifth's value becomes the version.
				if (methods.Take(4).Any(v => Getter(v).shape != Shape.Pointer) || Getter(methods[4]).shape is not (Shape.Double or Shape.Float or Shape.One or Shape.Zero))
					continue;
				// Counted only after the cheap shape test, so only shape matches use up the cap.
				if (++candidates > MaxCandidates)
					return null;
				var name = String(methods[0]);
				// Base-class vtables match the same shape, so skipping them lets the scan reach
				// the derived plugin's vtable.
				if (name is null or "PluginBase" or "PolPluginBase")
					continue;
				var author = String(methods[1]);
				var link = String(methods[2]);
				// The fourth string must resolve even though it is not returned.
				if (author is null || link is null || String(methods[3]) is null || Double(methods[4]) is not { } version)
					continue;
				return (name, author, link, version);
			}
		}
		return null;
	}


	/// <summary>
	/// Initialized, non-executable data sections in file order, with
	/// overlapping ranges merged.
	/// </summary>
	private List<(long start, long end)> DataRanges()
	{
		var sorted = pe.Sections.Where(s => (s.Flags & SectionData) != 0 && (s.Flags & SectionExecute) == 0)
			.Select(s => ((long)s.Offset, s.Offset + s.Size)).OrderBy(r => r.Item1);
		var merged = new List<(long start, long end)>();
		foreach (var range in sorted)
		{
			// A range starting at or before the previous end is folded in, so overlapping bytes
			// are scanned once.
			if (merged.Count > 0 && range.Item1 <= merged[^1].end)
				merged[^1] = (merged[^1].start, Math.Max(merged[^1].end, range.Item2));
			else
				merged.Add(range);
		}
		return merged;
	}

	/// <summary>Memoized exact-method decision for a code address.</summary>
	private (Shape shape, uint value) Getter(ulong va)
	{
		if (getters.TryGetValue(va, out var cached))
			return cached;
		var decoded = Decode(va);
		// Past the cap, results are still returned but no longer stored, which bounds memory.
		if (getters.Count < MaxRemembered)
			getters[va] = decoded;
		return decoded;
	}

	/// <summary>
	/// Decodes the small set of shapes the compilers actually emit, bounded
	/// by the section it sits in. An unmatched or truncated region is not a
	/// finding; the caller simply declines to count it.
	/// </summary>
	private (Shape shape, uint value) Decode(ulong va)
	{
		// At most two jump thunks are followed; a third leaves the loop and counts as no match.
		for (var step = 0; step < 3; step++)
		{
			// An address outside every code section ends the decode.
			var window = CodeAt(va, 24);
			if (window.IsEmpty)
				return default;
			if (window.Length >= 5 && window[0] == 0xE9)
			{
				// A jump thunk: follow it within the 32-bit address space.
				va = (uint)(va + 5 + PeFile.Read32(window, 1));
				continue;
			}
			// A frame-pointer prologue, optionally saving ecx into the frame,
			// is accepted only together with its matching epilogue.
			var jumpPrologue = window.StartsWith<byte>([0x55, 0x8B, 0xEC]);
			if (jumpPrologue)
				window = window.Slice(3).StartsWith<byte>([0x51, 0x89, 0x4D, 0xFC]) ? window.Slice(7) : window.Slice(3);
			// mov eax, imm32 gives a pointer; fld from an absolute address gives a float or double
			// constant address; fld1 and fldz give 1 and 0.
			var (shape, value, length) = window switch
			{
				[0xB8, ..] when window.Length >= 5 => (Shape.Pointer, PeFile.Read32(window, 1), 5),
				[0xD9, 0x05, ..] when window.Length >= 6 => (Shape.Float, PeFile.Read32(window, 2), 6),
				[0xDD, 0x05, ..] when window.Length >= 6 => (Shape.Double, PeFile.Read32(window, 2), 6),
				[0xD9, 0xE8, ..] when window.Length >= 2 => (Shape.One, 0u, 2),
				[0xD9, 0xEE, ..] when window.Length >= 2 => (Shape.Zero, 0u, 2),
				_ => (Shape.None, 0u, 0),
			};
			if (shape == Shape.None)
				return default;
			var after = window[length..];
			// With a prologue, only mov esp,ebp; pop ebp; ret or pop ebp; ret close it; without
			// one, only a bare ret.
			var ending = jumpPrologue ? after.StartsWith<byte>([0x8B, 0xE5, 0x5D, 0xC3]) || after.StartsWith<byte>([0x5D, 0xC3]) : after.StartsWith<byte>([0xC3]);
			if (!ending)
				return default;
			return (shape, value);
		}
		return default;
	}

	/// <summary>
	/// The C-string a getter returned, resolved off the bytes rather than a
	/// running process. Empty and overlong strings are not a result.
	/// </summary>
	private string? String(ulong va) =>
		Getter(va) is (Shape.Pointer, var value) ? pe.TextAtVa(value, 512) : null;

	/// <summary>The double a getter returns, as the loader wrote the constant.</summary>
	private double? Double(ulong va)
	{
		var (shape, value) = Getter(va);
		var parsed = shape switch
		{
			Shape.One => 1.0,
			Shape.Zero => 0.0,
			Shape.Double when pe.AtVa(value, 8) is { Length: 8 } => BinaryPrimitives.ReadDoubleLittleEndian(pe.AtVa(value, 8)),
			Shape.Float when pe.AtVa(value, 4) is { Length: 4 } => (double)BinaryPrimitives.ReadSingleLittleEndian(pe.AtVa(value, 4)),
			_ => (double?)null,
		};
		// NaN and infinities are not reported as versions.
		return parsed is { } number && double.IsFinite(number) ? number : null;
	}

	/// <summary>
	/// A window of code at a virtual address, or empty when it is not mapped.
	/// The address must be a code address: resolving data as an instruction
	/// turns a loose match into a wrong version.
	/// </summary>
	private ReadOnlySpan<byte> CodeAt(ulong va, int max)
	{
		// Guards the unsigned subtraction below from wrapping.
		if (va < pe.ImageBase)
			return default;
		var rva = va - pe.ImageBase;
		foreach (var s in code)
			if (rva >= s.Rva && rva - s.Rva < s.Size)
				return pe.Bytes.AsSpan(s.Offset + (int)(rva - s.Rva), (int)Math.Min(max, s.Size - ((long)rva - (long)s.Rva)));
		return default;
	}

}

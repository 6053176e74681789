using Provenance.Common.Logging;
using Serilog;

namespace Provenance.Common.Install;

/// <param name="Part">The part being downloaded or re-checked.</param>
/// <param name="Index">Its 0-based position in this phase's part list.</param>
/// <param name="Count">How many parts this phase covers.</param>
/// <param name="DoneBefore">Bytes of the installation done by the parts before this one.</param>
/// <param name="Total">Total bytes the installation should come to.</param>
public sealed record PartStep(GamePart Part, int Index, int Count, long DoneBefore, long Total);

/// <summary>The pieces <see cref="PartFile.VerifyOrDownload"/>'s owner supplies to screens.</summary>
public sealed class DownloadSteps
{
	/// <summary>Turns a <see cref="PartStep"/> into the <c>IProgress&lt;long&gt;</c> that part's downloads report to.</summary>
	public required Func<PartStep, IProgress<long>> Part { get; init; }
	/// <summary>Shows Downloading again, before each part that needs fetching.</summary>
	public Action? Downloading { get; init; }
	/// <summary>Switch to the determinate unpack mode, between the two phases.</summary>
	public Action? Unpacking { get; init; }
	/// <summary>Its progress stream between the two phases.</summary>
	public Func<IProgress<Progress.ByteProgress>>? UnpackProgress { get; init; }
	/// <summary>Its progress stream in the second (re-check) phase.</summary>
	public Func<IProgress<Progress.ByteProgress>>? CheckProgress { get; init; }
	/// <summary>The screens' Damaged text.</summary>
	public Action<DamagedPartException>? Damaged { get; init; }
}

/// <summary>
/// A part that turned out damaged and was deleted: <c>"The installer part {Part} was damaged, so Provenance deleted it. Press Try again to
/// download a fresh copy."</c>
/// </summary>
public sealed class DamagedPartException : System.IO.IOException
{
	/// <summary>
	/// Derives from IOException, so any catch of IOException around a download or re-check also
	/// catches this; catch it first to handle a damaged part separately.
	/// </summary>
	public DamagedPartException(string part)
		: base($"The installer part {part} was damaged, so Provenance deleted it. Press Try again to download a fresh copy.")
	{
		// Keeps the bare part name alongside the full sentence in Message, so callers can use the
		// name without parsing the text.
		Part = part;
		Shown.Mark(this);
	}

	/// <summary>
	/// Holds the name exactly as passed to the constructor.
	/// </summary>
	public string Part { get; }
}

using Provenance.Common.Install;
using Provenance.Common.Mirror;
using Provenance.Common.PolFormat;
using Provenance.Common.Progress;

namespace Provenance.Common.Patcher;

public sealed record MirrorOutcome(
	bool OnMirror,
	IReadOnlyList<MirrorEntry> Failed,
	int Replaced,
	bool SomeLocal = false);

public static class MirrorUpdater
{
	/* Brings the folder up to the mirror's copy of the server's version. Not on the mirror when it has no
	 * index for that version or the index can't be used for the folder. */
	public static async Task<MirrorOutcome> UpdateAsync(
		MirrorClient client,
		string region, string product, string folder,
		PolUpdater updater, VersionCheck check,
		Action beforeChange,
		IProgress<PatchProgress>? progress, CancellationToken ct,
		Action<string, bool>? log = null)
	{
		// This is the shared result for "not on the mirror", so the caller can fall back to
		// another route.
		MirrorOutcome none = new MirrorOutcome(
			OnMirror: false,
			Failed: Array.Empty<MirrorEntry>(),
			Replaced: 0);

		MirrorIndex? next = await client.GetIndexAsync(region, product, check.Server, ct);

		if (next == null)
		{
			return none;
		}

		IReadOnlyList<MirrorEntry> work;

		try
		{
			work = await WorkAsync(
				client, region, product, folder, next, check.Local,
				Bytes(PatchPhase.Scan, "Checking your files...", progress),
				ct);
		}
		catch (InvalidDataException ex)
		{
			// An index that can't be used for this folder is logged and treated as not on the
			// mirror.
			log?.Invoke(ex.Message, true);
			return none;
		}

		IReadOnlyList<MirrorEntry> failed = Array.Empty<MirrorEntry>();
		bool local = false;

		// beforeChange runs only when something will actually be replaced.
		if (work.Count > 0)
		{
			beforeChange();

			progress?.Report(new PatchProgress(PatchPhase.Download, "Downloading updates...", 0.0));

			failed = await MirrorDownloads.DownloadAllAsync(
				client,
				region,
				folder,
				work,
				8,
				Bytes(PatchPhase.Download, "Downloading updates...", progress),
				ct,
				(e, ex) =>
				{
					local |= MirrorFailure.IsLocal(ex);
					log?.Invoke($"mirror file {e.Path} failed: {ex.GetType().Name}: {ex.Message}", false);
				});
		}

		// The version is recorded only when every file landed, including when nothing needed
		// replacing. A partial update is worked out again from the old version next time.
		if (failed.Count == 0)
		{
			PatchVer.Write(updater.Product, check.Server);
		}

		return new MirrorOutcome(
			OnMirror: true,
			Failed: failed,
			Replaced: work.Count - failed.Count,
			SomeLocal: local);
	}
	
	/*
	 * What the client has to download to get to the mirror, from the local version's index when there is
	 * one and by checking the files otherwise. Throws when the index can't be used for this folder.
	 */
	private static async Task<IReadOnlyList<MirrorEntry>> WorkAsync(
		MirrorClient client,
		string region,
		string product,
		string folder,
		MirrorIndex next,
		string local,
		IProgress<ByteProgress>? scanned,
		CancellationToken ct)
	{
		// This is checked before the local version's index is fetched.
		string? problem = MirrorDownloads.Unusable(folder, next);

		if (problem != null)
		{
			throw new InvalidDataException(problem);
		}
		
		// An empty local version means there is nothing to diff against, so the folder is scanned.
		MirrorIndex? previous = local.Length > 0 ? await client.GetIndexAsync(region, product, local, ct) : null;

		IReadOnlyList<MirrorEntry> work;

		if (previous != null)
		{
			// The diff goes by the two indexes alone and assumes the folder matches the previous
			// one.
			work = MirrorDownloads.Diff(previous, next);
		}
		else
		{
			//No numbers to add to the bar, so leave it at nought until the first one lands.
			scanned?.Report(new ByteProgress(0, next.Files.Sum(f => f.Size)));
			
			work = await MirrorDownloads.ScanAsync(folder, next, scanned, ct);
		}

		return work;
	}

	/*
	 * How many bytes the client would have to download for this update, or null when the folder can't be
	 * brought up to the mirror.
	 */
	public static async Task<long?> DownloadSizeAsync(
		MirrorClient client, string region, string product, string folder, string local, MirrorIndex next,
		IProgress<ByteProgress>? scanned, CancellationToken ct)
	{
		try
		{
			IReadOnlyList<MirrorEntry> work = await WorkAsync(client, region, product, folder, next, local, scanned, ct);

			return MirrorDownloads.DownloadSize(work);
		}
		catch (InvalidDataException)
		{
			/* Surfacing the problem is for the update itself. */
			return null;
		}
	}

	/* Turns the byte counts the download and scan helpers report into the patcher's progress. */
	private static IProgress<ByteProgress>? Bytes(PatchPhase phase, string text, IProgress<PatchProgress>? progress)
	{
		if (progress == null)
		{
			return null;
		}

		// A total of 0 reports 1.0 rather than dividing by zero.
		return new InlineProgress<ByteProgress>(p => progress.Report(
			new PatchProgress(phase, text, p.Total > 0 ? (double)p.Done / p.Total : 1.0)));
	}
}

using Provenance.Common.Install;
using Provenance.Common.Mirror;
using Provenance.Common.Patcher;
using Serilog;

namespace Provenance.Common.PolFormat;

/// <summary>
/// The Japan-only profile pictures: their two face lists and whichever face sheets the install lacks,
/// fetched from the Japanese mirror into a folder of their own for installs of other regions.
/// </summary>
public static partial class ProfilePictureExtras
{
    /// <summary>
    /// This is kept apart from the install, so decoded or fetched files never land among the game's
    /// own.
    /// </summary>
    public static string Folder => Path.Combine(AppPaths.ProgramData, "profile-pictures");

    /// <summary>The finished marker: holds the version a full set landed at.</summary>
    public const string DoneFile = "jp-pictures.done";

    /// <summary>
    /// The region asked of the mirror, for both the pointer and the index.
    /// </summary>
    const string Region = "jp";

    /// <summary>Bumps whenever a fetch lands, so whoever shows the pictures knows to recompute.</summary>
    public static int Generation => Volatile.Read(ref _generation);

    /// <summary>Tells whoever watches that the folder changed for real.</summary>
    internal static void Arrived() => Interlocked.Increment(ref _generation);

    /// <summary>
    /// Only Interlocked writes it and Volatile reads it, so a watcher on another thread sees every
    /// bump.
    /// </summary>
    static int _generation;

    /// <summary>
    /// Set to 1 on the first call and never cleared, so a failed fetch waits for the next run.
    /// </summary>
    static int _started;

    /// <summary>
    /// Starts the fetch in the background, once per run. Best-effort: a failure is only logged.
    /// </summary>
    public static void Need(string? viewerDir)
    {
        // Exchange lets only the first caller through, even when callers race.
        if (Interlocked.Exchange(ref _started, 1) == 1) return;
        _ = Task.Run(async () =>
        {
            try
            {
                // With no token, nothing cancels it once started.
                await FetchAsync(MirrorClient.Shared, viewerDir, Folder, CancellationToken.None);
            }
            catch (Exception ex)
            {
                // FetchAsync lets cancellations through, and this catch keeps them out of a task
                // nobody awaits.
                Log.Information(ex, "Profile pictures: the Japan-only ones couldn't be fetched");
            }
        });
    }

    /// <summary>
    /// Asks the Japanese mirror for the wanted files, once per landed version, and downloads whatever
    /// is missing. Whatever it doesn't leave can wait for the next run.
    /// </summary>
    public static async Task<bool> FetchAsync(MirrorClient client, string? viewerDir, string folder,
        CancellationToken ct)
    {
        try
        {
            // A Japan install carries these already; a finished folder needs nothing more.
            if (PolEnv.Region(viewerDir) == PolRegion.Japan || File.Exists(Path.Combine(folder, DoneFile)))
                return false;

            var product = GameProduct.Viewer.Slug;
            var pointer = await client.GetPointerAsync(Region, ct);
            // When the mirror has no pointer, or no version for the viewer, there is nothing to
            // fetch. No marker is written, so the next run asks again.
            if (pointer is null || !pointer.Versions.TryGetValue(product, out var version))
                return false;

            var index = await client.GetIndexAsync(Region, product, version, ct);
            if (index is null) return false;
            var files = Wanted(index, viewerDir);
            if (files is null) return false;
            // The index is narrowed to the wanted files, so scanning and downloading touch nothing
            // else.
            index = index with { Files = files };

            // A folder the downloader can't use is reported as such instead of failing every run.
            var why = MirrorDownloads.Unusable(folder, index);
            if (why is not null) { Log.Warning("Profile pictures: {Why}", why); return false; }

            // Only the names from this scan go to the downloader. When it returns none, the folder
            // is already complete and gets marked.
            var names = await MirrorDownloads.ScanAsync(folder, index, null, ct);
            // Every failed file is logged; any failure leaves the version unmarked for a retry.
            var failed = names.Count > 0 &&
                         (await MirrorDownloads.DownloadAllAsync(client, Region,
                             folder, names, 8, ct: ct,
                             onFailure: (e, ex) => Log.Information("Profile pictures: {Path} didn't come down: {Why}",
                                 e.Path, ex.Message))).Count > 0;
            // Any file that failed leaves the marker unwritten, so the next run rescans and
            // fetches what is still missing.
            if (failed) return false;

            // When nothing had to be downloaded, the folder may not exist yet.
            Directory.CreateDirectory(folder);
            // The marker is written only after every file landed, so a run cut short never looks
            // finished.
            File.WriteAllText(Path.Combine(folder, DoneFile), version);
            // The generation is bumped after the marker, so watchers see it only once the set is
            // complete.
            Arrived();
            Log.Information("Profile pictures: {Count} Japan-only files in {Folder}", files.Count, folder);
            return true;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Log.Information("Profile pictures: the Japan-only ones didn't come down this time: {Why}",
                ex.Message);
            // A cancellation is not caught here and still reaches the caller.
            return false;
        }
    }

    /// <summary>
    /// The two face lists, then every face sheet the install doesn't already have. Null unless both
    /// lists are in the index.
    /// </summary>
    static List<MirrorEntry>? Wanted(MirrorIndex index, string? viewerDir)
    {
        MirrorEntry? txt = null, define = null;
        var sheets = new List<MirrorEntry>();
        foreach (var entry in index.Files)
        {
            // Entries may use backslashes. Normalizing them lets one form, compared without case,
            // match both styles.
            var path = entry.Path.Replace('\\', '/');
            if (path.Equals("viewer/data/common/proface0.txt", StringComparison.OrdinalIgnoreCase))
                txt = entry;
            else if (path.Equals("viewer/data/common/proface1.txt", StringComparison.OrdinalIgnoreCase))
                define = entry;
            else
            {
                // Three digits always parse. A sheet the install already has is left out of the
                // list.
                var face = SheetFile().Match(path);
                if (face.Success &&
                    ProfilePictureSheets.SheetPath(viewerDir, int.Parse(face.Groups[1].Value)) is null)
                    sheets.Add(entry);
            }
        }
        // Both halves of the pair or nothing.
        if (txt is null || define is null) return null;
        // The two lists go first and the missing sheets follow.
        return [txt, define, ..sheets];
    }

    /// <summary>A face sheet at data/icon/download/hnfNNN.png; the group is its sheet number.</summary>
    [System.Text.RegularExpressions.GeneratedRegex(
        @"^data/icon/download/hnf(\d{3})\.png$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
    private static partial System.Text.RegularExpressions.Regex SheetFile();
}

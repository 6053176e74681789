/*
 * Updates an installed product, trying the patch mirror first and then PlayOnline for whatever the
 * mirror couldn't supply. A version check is taken from the caller, from the mirror check when one
 * is given, or from PlayOnline directly; if it says up to date, nothing is touched. The local
 * Prepare function wraps beforeChange so it runs at most once, however many of the mirror and
 * PlayOnline passes end up writing files. Mirror network errors and mirror timeouts lead to a full
 * PlayOnline update. Local write failures raise an error instead. Other mirror misses lead to a
 * PlayOnline pass limited to the failed paths.
 */
using System.IO;
using System.Net.Http;
using Provenance.Common.Mirror;
using Provenance.Common.PolFormat;
using Serilog;

namespace Provenance.Common.Patcher;

public static class GameUpdate
{
    internal static PatchResult Run(
        PatchProduct product, PolRegion installed,
        IProgress<PatchProgress>? progress, Action beforeChange, CancellationToken ct,
        VersionCheck? known = null, IPatchConnector? connector = null,
        MirrorCheck? mirror = null, MirrorClient? client = null)
    {
        const int download = 4;
        client ??= MirrorClient.Shared;
        var slug = product.Game.Slug;
        var folder = MirrorLayout.RegionFolder(installed);

        var updater = new PolUpdater(product, only: null, download)
        {
            KeepLargeAddressAware = true,
            Connector = connector ?? DirectPatchConnector.Instance,
        };
        // Progress for the check phase is only reported when a check must actually be made here,
        // not when the caller passes one in.
        if (known == null) progress?.Report(new PatchProgress(PatchPhase.Check, $"Checking for {product.Name} updates...", -1));
        var check = known ?? (mirror == null
            ? updater.Check(PatchVer.ReadOrEmpty(product), ct)
            : mirror.Check(updater, ct));
        if (check.UpToDate) return PatchResult.UpToDate;

        bool changed = false;

        // Shared by the mirror pass and both PlayOnline passes, so the caller's beforeChange runs
        // once, just before the first write, and not at all if nothing is written.
        void Prepare()
        {
            if (changed) return;
            beforeChange();
            changed = true;
        }

        MirrorOutcome outcome;
        try
        {
            outcome = MirrorUpdater.UpdateAsync(
                client, folder, slug, product.Folder, updater, check,
                Prepare, progress, ct, Note).GetAwaiter().GetResult();
        }
        catch (Exception e) when (e is HttpRequestException
                               || e is OperationCanceledException && !ct.IsCancellationRequested)
        {
            Log.Information("Update {Product}: {Reason}, using PlayOnline",
                product.Name, e is OperationCanceledException ? "the mirror timed out" : e.Message);
            // An outcome with OnMirror false sends the whole update through PlayOnline below.
            outcome = new MirrorOutcome(false, Array.Empty<MirrorEntry>(), 0, false);
        }
        if (outcome.OnMirror
            && product.Game == Provenance.Common.Install.GameProduct.Viewer)
        {
            SignedBuilds.RefreshAsync(client, ct).GetAwaiter().GetResult();
        }

        if (!outcome.OnMirror)
        {
            Log.Information("Update {Product}: mirror 0 files, all files from PlayOnline", product.Name);
            return updater.Run(progress, ct, Prepare, check);
        }
        Log.Information("Update {Product}: mirror {Replaced} files, PlayOnline {Count}",
            product.Name, outcome.Replaced, outcome.Failed.Count);
        if (outcome.Failed.Count == 0)
            return outcome.Replaced > 0 ? PatchResult.Updated : PatchResult.UpToDate;

        // When writes failed on this machine, PlayOnline would fail the same way, so the user gets
        // an error instead.
        if (outcome.SomeLocal)
        {
            var names = outcome.Failed.Select(f => f.Path).ToList();
            Log.Warning("Update {Product}: writes failed on this PC, not asking PlayOnline for {Files}", product.Name, MirrorDownloads.NameList(names, 10));
            throw Shown.Mark(new IOException($"Provenance couldn't write {names.Count} {(names.Count == 1 ? "file" : "files")} while updating: {MirrorDownloads.NameList(names, 10)}. Free up some space or close whatever's using the files, then try again."));
        }

        var names2 = new HashSet<string>(outcome.Failed.Select(f => f.Path), StringComparer.OrdinalIgnoreCase);
        var fellBack = MirrorDownloads.NameList(outcome.Failed.Select(f => f.Path).ToList(), 10);
        Log.Warning("Update {Product}: PlayOnline fallback for {Files}", product.Name, fellBack);
        // Only the failed paths are fetched from PlayOnline. Backslashes in candidate names are
        // turned into slashes, and names are compared case-insensitively against the mirror's
        // paths.
        var pol = new PolUpdater(product, n => names2.Contains(n.Replace('\\', '/')), download)
        {
            KeepLargeAddressAware = true,
            Connector = connector ?? DirectPatchConnector.Instance,
        };
        var fallback = pol.Run(progress, ct, Prepare, check);
        // A mirror pass that replaced files still counts as an update even if the fallback found
        // nothing to do: Replaced 3 with fallback UpToDate gives Updated, while Replaced 0 passes
        // the fallback result through.
        return fallback != PatchResult.UpToDate || outcome.Replaced <= 0 ? fallback : PatchResult.Updated;

        void Note(string msg, bool isError)
        {
            if (isError) Log.Error("Update {Product}: {Message}", product.Name, msg);
            else Log.Warning("Update {Product}: {Message}", product.Name, msg);
        }
    }
}

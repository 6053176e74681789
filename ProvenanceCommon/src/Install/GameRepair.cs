using Serilog;
using Provenance.Common.Mirror;
using Provenance.Common.Patcher;
using Provenance.Common.PolFormat;
using Provenance.Common.Progress;
using Provenance.Common.Security;

namespace Provenance.Common.Install;

/// <summary>Repairs an installed PlayOnline Viewer and <c>Final Fantasy XI</c> against the mirror's index for the version the
/// update server reports: the files that are missing or changed are downloaded again and the version files rewritten</summary>
/// <remarks>
/// The Viewer's queued update files are applied the way the client applies them, on its first run.
/// The installer data is only fetched when Windows Installer lacks a product or the DirectX runtime is missing.
/// </remarks>
public sealed class GameRepair
{
    /// <summary>The DirectX runtime (June 2010, x86) can't be installed - the thrown message, which says what to do</summary>
	public const string DirectXFailed = "The DirectX runtime FINAL FANTASY XI needs couldn't be installed. Run the repair again.";

    static readonly string[] ViewerOwned = ["usr/all/url/cache/dcfat0.bin"];
    private readonly MirrorClient _mirror;
    private readonly string _region;

    /// <summary>Sets up a repair against the mirror for a region</summary>
    public GameRepair(MirrorClient client, string region)
    {
        this._mirror = client;
        this._region = region;
        ServerVersion = static (p, local, ct) => new PolUpdater(p, only: null).Check(local, ct).Server;
        InstalledByWindowsInstaller = MsiInstaller.IsInstalled;
        DirectXPresent = GameInstaller.DirectXJun2010Present;
    }

    /// <summary>The version the update server reports for a product</summary>
    public Func<PatchProduct, string, CancellationToken, string> ServerVersion { get; init; }

    /// <summary>Whether Windows Installer has a product installed</summary>
    public Func<string, bool> InstalledByWindowsInstaller { get; init; }

    static bool IsOwned(string slug, string path)
    {
        // Only the Viewer has owned files. Backslashes become forward slashes and case is ignored,
        // so "USR\ALL\..." matches too.
        return slug == GameProduct.Viewer.Slug && ViewerOwned.Contains(path.Replace('\\', '/'), StringComparer.OrdinalIgnoreCase);
    }

    static async Task<IReadOnlyList<MirrorEntry>> ScanAsync(string slug, string folder, MirrorIndex index,
        IProgress<Provenance.Common.Progress.ByteProgress>? progress, CancellationToken ct)
    {
        // Owned files are dropped from the scan, so they're never downloaded. A missing one is
        // created empty instead.
        return (await MirrorDownloads.ScanAsync(folder, index, progress, ct, keepLargeAddressAware: true))
            .Where(e => !IsOwned(slug, e.Path)).ToList();
    }

    static void Say(string line) => Log.Information("Repair: {Message}", line);

    /// <summary>Whether the DirectX runtime the game's graphics start from is there (DirectX 9, June 2010 or later)</summary>
    public Func<bool> DirectXPresent { get; init; }

    /// <summary>The folder the installer data is downloaded to and unpacked in</summary>
    public string? StagingDir { get; init; }

    /// <summary>What the window names the current step with</summary>
    public Action<string>? Status { get; init; }

    /// <summary>Fired the first time the repair changes something inside the client folders</summary>
    public Action? Changing { get; init; }

    /// <summary>Fired once for a fix that changed something</summary>
    public Action? Fixed { get; init; }

    /// <summary>Fired when the repair is about to write something</summary>
    public Action? Fixing { get; init; }

    /// <summary>Fired when the repair starts working on another game - the window marks that game's sidebar entry</summary>
    public Action<GameProduct>? Working { get; init; }

    /// <summary>The server version the mirror had no index for, when the plan couldn't be made</summary>
    public string? MissingVersion { get; private set; }

    /// <summary>Checks the version and lists and compares everything that belongs to the two products</summary>
    /// <remarks>
    /// No change is made to the folders.
    /// </remarks>
    /// <returns>The repair plan, or <c>null</c> when the mirror has no index for the server's version</returns>
    public async Task<RepairPlan?> PlanAsync(string viewerDir, string ffxiDir, IProgress<Provenance.Common.Progress.ByteProgress>? progress, CancellationToken ct)
    {
        // Cleared so a value from an earlier plan doesn't linger.
        MissingVersion = null;
        var found = new List<(PatchProduct product, MirrorIndex index)>();
        var stale = new List<string>();
        var products = ProductsOf(viewerDir, ffxiDir);
        foreach (var product in products)
        {
            var slug = product.Game.Slug;
            Working?.Invoke(product.Game);
            Status?.Invoke($"Checking the {product.Name} version...");
            var local = LocalVersion(product);
            // ServerVersion is synchronous, so it runs off the calling thread.
            var server = await Task.Run(() => ServerVersion(product, local, ct), ct);
            var index = await _mirror.GetIndexAsync(_region, slug, server, ct);
            // The first product without an index ends the plan. Later products aren't checked, and
            // MissingVersion holds that product's server version.
            if (index == null)
            {
                MissingVersion = server;
                Say($"the mirror has no {slug} index {server} (missing or failed verification)");
                return null;
            }
            found.Add((product, index));
            if (!VersionRight(product, index.Version)) stale.Add(slug);
        }
        // Every product is checked for usability before any scan starts, so a later unusable
        // product stops the plan before the long file scans.
        foreach (var (product, index) in found)
        {
            var unusable = MirrorDownloads.Unusable(product.Folder, index);
            if (unusable != null) throw new MirrorUnusableException(unusable);
        }
        // Scans each product's files, one share of the progress bar for each product
        var total = found.Sum(f => f.index.Files.Sum(e => e.Size));
        var before = 0L;
        var work = new Dictionary<string, IReadOnlyList<MirrorEntry>>();
        foreach (var (product, index) in found)
        {
            var slug = product.Game.Slug;
            Working?.Invoke(product.Game);
            Status?.Invoke($"Checking the {product.Name} files...");
            work[slug] = await ScanAsync(slug, product.Folder, index, Offset(progress, before, total), ct);
            before += index.Files.Sum(e => e.Size);
        }
        return new RepairPlan(work, work.Values.Sum(w => w.Sum(e => e.Size)),
            found.ToDictionary(f => f.product.Game.Slug, f => f.index))
        {
            StaleVersions = stale,
            QueuePending = ViewerQueue.QueuedWorkPending(viewerDir),
            DirectXMissing = !DirectXPresent()
        };
    }

    /// <summary>Repairs the folders the way <paramref name="plan"/> describes: downloads the files that are missing or wrong and
    /// writes the version files</summary>
    /// <remarks>
    /// The Viewer's queued update files are applied before and after the downloads; when they were applied, the Viewer's files are
    /// checked again and what still differs is downloaded.
    /// Unless <paramref name="skipInstallData"/> is set, the install data is fetched for the packages Windows Installer lacks and
    /// for a missing DirectX runtime, and each package is applied on top of what's there.
    /// </remarks>
    public async Task<RepairResult> ApplyAsync(RepairPlan plan, string viewerDir, string ffxiDir,
        string installRoot, IProgress<Provenance.Common.Progress.ByteProgress>? progress, CancellationToken ct,
        bool skipInstallData = false)
    {
        // Reset so that Changing fires at most once for each apply.
        _changing = false;
        var products = ProductsOf(viewerDir, ffxiDir);
        // ProductsOf always puts the Viewer first.
        var viewer = products[0];
        var downloadTotal = products.Sum(p => MirrorDownloads.DownloadSize(WorkOf(plan, p.Game.Slug)));
        var dataTotal = 0L;
        // The install data's progress carries the whole total, data plus downloads, and its total
        // is kept in dataTotal so the downloads can start where the data ended. For example, 200
        // data bytes and 50 download bytes report 120/250 during the data and 200+done/250 during
        // the downloads. With no progress, dataTotal stays 0.
        var dataProgress = progress == null ? null : new InlineProgress<Provenance.Common.Progress.ByteProgress>(p =>
        {
            dataTotal = p.Total;
            progress.Report(new Provenance.Common.Progress.ByteProgress(p.Done, p.Total + downloadTotal));
        });
        List<Package> packages;
        bool installDirectX;
        if (skipInstallData)
        {
            packages = [];
            installDirectX = false;
        }
        else
        {
            (packages, installDirectX) = await PrepareAsync(plan, products, installRoot, dataProgress, ct);
        }
        var fixes = new List<string>();
        var queued = false;
        void FinishQueue()
        {
            // ApplyViewerQueue runs before queued is tested, so the second call still applies
            // anything queued since the first. The message is added only once, however many calls
            // applied something.
            if (!ApplyViewerQueue(viewerDir) || queued) return;
            queued = true;
            fixes.Add($"Finished the last {GameProduct.Viewer.Name} update.");
        }
        FinishQueue();
        var replaced = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The Viewer first
        var failed = new List<string>();
        // The downloads follow the install data on the bar.
        var before = dataTotal;
        foreach (var product in products)
        {
            var slug = product.Game.Slug;
            var work = WorkOf(plan, slug);
            if (work.Count > 0) Working?.Invoke(product.Game);
            failed.AddRange(await DownloadAsync(slug, product, work, Offset(progress, before, dataTotal + downloadTotal), replaced, ct));
            before += MirrorDownloads.DownloadSize(work);
        }
        // Failures from both products are gathered first, so one product's failed file doesn't
        // stop the other's downloads. Throwing here means no owned file, package, version file or
        // DirectX install is touched after a failed download.
        ThrowIfFailed(failed);
        CreateMissingOwned(plan, viewer);
        FinishQueue();
        if (queued)
        {
            // The queued update may have changed the Viewer's files - a file still differing from the index is downloaded again
            Status?.Invoke($"Checking the {GameProduct.Viewer.Name} files again...");
            // The rescan and its downloads report no progress; the bar has already reached its
            // total.
            var stillWrong = await ScanAsync(GameProduct.Viewer.Slug, viewer.Folder,
                plan.Indexes[GameProduct.Viewer.Slug], null, ct);
            if (stillWrong.Count > 0)
                Say($"the PlayOnline Viewer's queued update files changed {stillWrong.Count} file(s); they are downloaded again");
            ThrowIfFailed(await DownloadAsync(GameProduct.Viewer.Slug, viewer, stillWrong, null, replaced, ct));
        }
        // Fires once before the packages, even if none writes anything.
        if (packages.Count > 0) Fixing?.Invoke();
        // Windows Installer's own apply of each package, on top of what's there
        foreach (var p in packages)
        {
            Status?.Invoke($"Checking how {p.Name} is set up in Windows...");
            var result = await Task.Run(() =>
            {
                using var msi = new MsiPackage(p.Msi);
                return msi.Apply(installRoot, p.Properties, null, ct, uninstall: p.Uninstall, keepExisting: true);
            }, ct);
            Say($"{p.Name} put back what was missing or wrong: {result.RegistryValues} registry values, {result.Classes} COM classes, " +
                $"{result.ProgIds} ProgIDs, {result.TypeLibs} type libraries, uninstall entry: {result.Uninstall}");
            // Fires for each package that wrote something.
            if (result.Written > 0) Fixed?.Invoke();
            if (result.RegistryValues + result.Classes + result.TypeLibs + result.ProgIds > 0) fixes.Add($"Put back {p.Name}'s registry entries and COM classes.");
            if (result.Uninstall) fixes.Add($"Put back {p.Name}'s entry in Windows' installed programs.");
            if (result.Shortcuts > 0) fixes.Add($"Put back {p.Name}'s shortcuts.");
        }
        WriteVersions(plan, products, fixes);
        if (installDirectX)
        {
            // StagingDir isn't null here: installDirectX is only true after PrepareAsync, which
            // throws when StagingDir is unset.
            var dx = Path.Combine(StagingDir!, "redist", "Directx_Jun2010", "DXSETUP.exe");
            if (!File.Exists(dx))
            {
                Say("the DirectX runtime is missing, and the install data has no DirectX installer");
                throw Shown.Mark(new InvalidOperationException(DirectXFailed));
            }
            Status?.Invoke("Installing the DirectX runtime...");
            Fixing?.Invoke();
            // Fixed fires before DXSETUP runs. Any failure is caught by the check that follows.
            Fixed?.Invoke();
            var dxLog = new List<string>();
            await GameInstaller.RunDirectXAsync(dx, dxLog, ct);
            foreach (var line in dxLog) Log.Information("Repair: {Message}", line);
            // DXSETUP's result alone isn't trusted: the runtime is checked again, and its absence
            // gives the same message as a missing installer.
            if (!DirectXPresent())
            {
                Say("the DirectX runtime is still missing after DXSETUP");
                throw Shown.Mark(new InvalidOperationException(DirectXFailed));
            }
            fixes.Add("Installed the DirectX runtime.");
        }
        // replaced holds "slug/path". For example, "slug/dir/x.dat" becomes "dir\x.dat" under that
        // product's name. The list is sorted ignoring case, and products with no replaced file are
        // left out.
        var repaired = products.Select(p => new RepairedFiles(p.Name,
            [.. replaced.Where(r => r.StartsWith(p.Game.Slug + "/", StringComparison.Ordinal))
                .Select(r => r[(p.Game.Slug.Length + 1)..].Replace('/', '\\'))
                .Order(StringComparer.OrdinalIgnoreCase)])).Where(f => f.Files.Count > 0).ToList();
        return new RepairResult(replaced.Count, fixes.Count) { Replaced = repaired, Fixes = fixes };
    }

    /// <summary>The local paths of the files in the product's index that the product writes itself</summary>
    static IEnumerable<string> OwnedPaths(RepairPlan plan, PatchProduct product)
    {
        // A product without an index has no owned paths.
        if (!plan.Indexes.TryGetValue(product.Game.Slug, out var index)) return [];
        return index.Files.Where(e => IsOwned(product.Game.Slug, e.Path)).Select(e => MirrorDownloads.SafePath(product.Folder, e.Path));
    }

    /// <summary>Puts the owned files the manifest lists but the folder lacks back as zero-byte files</summary>
    static void CreateMissingOwned(RepairPlan plan, PatchProduct product)
    {
        foreach (var path in OwnedPaths(plan, product).Where(p => !File.Exists(p)))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Owned files are restored empty; the Viewer writes their content itself.
            File.Create(path).Dispose();
        }
    }

    /// <summary>Rewrites a product's version file when the mirror's version isn't the one in it</summary>
    void WriteVersions(RepairPlan plan, PatchProduct[] products, List<string> fixes)
    {
        foreach (var product in products)
        {
            var slug = product.Game.Slug;
            // This reads patch.ver from disk again, so only a file still differing after the
            // downloads is rewritten.
            if (VersionRight(product, plan.Indexes[slug].Version))
                continue;
            ChangingNow();
            PatchVer.Write(product, plan.Indexes[slug].Version);
            fixes.Add($"Updated the {product.Name} version file (patch.ver).");
        }
    }

    /// <summary>Downloads a product's work list</summary>
    /// <returns>The files that are still missing or wrong after the download</returns>
    private async Task<List<string>> DownloadAsync(string slug, PatchProduct product,
        IReadOnlyList<MirrorEntry> work, IProgress<Provenance.Common.Progress.ByteProgress>? progress,
        HashSet<string> replaced, CancellationToken ct)
    {
        // An empty work list neither fires Changing nor touches the version file.
        if (work.Count == 0) return [];
        ChangingNow();
        // The version file is dropped before any file is written. WriteVersions rewrites it at the
        // end when it no longer matches.
        PatchVer.Drop(product.Folder);
        Status?.Invoke("Downloading replacement files...");
        var rest = await MirrorDownloads.DownloadAllAsync(_mirror, _region, product.Folder, work, progress: progress, ct: ct, onFailure: (e, ex) =>
             Say($"{slug} file {e.Path} failed: {ex.GetType().Name}: {ex.Message}"));
        // A file counts as replaced only if it isn't among the failures. Paths are compared
        // ignoring case.
        var done = new HashSet<string>(rest.Select(e => e.Path), StringComparer.OrdinalIgnoreCase);
        foreach (var e in work) if (!done.Contains(e.Path)) replaced.Add($"{slug}/{e.Path}");
        return rest.Select(e => e.Path).ToList();
    }

    static void ThrowIfFailed(List<string> failed)
    {
        if (failed.Count == 0) return;
        var label = MirrorDownloads.NameList(failed);
        // The message names the failed files and asks for another run.
        throw Shown.Mark(new IOException(
            $"{failed.Count} {(failed.Count == 1 ? "file" : "files")} couldn't be repaired: {label}. Run the repair again."));
    }

    /// <summary>Downloads and unpacks the two products' install data and reads the package each product installs</summary>
    /// <remarks>
    /// Nothing is fetched when the DirectX runtime is present and Windows Installer has both products. A product whose package
    /// installs elsewhere, or that Windows Installer already has, gets no package.
    /// </remarks>
    private async Task<(List<Package> Packages, bool InstallDirectX)> PrepareAsync(RepairPlan plan,
        PatchProduct[] products, string installRoot, IProgress<Provenance.Common.Progress.ByteProgress>? progress,
        CancellationToken ct)
    {
        if (StagingDir == null) throw new InvalidOperationException("GameRepair.StagingDir is not set.");
        var installDirectX = plan.DirectXMissing;
        // Both products installed and DirectX present means nothing is downloaded.
        if (!installDirectX && GameProduct.All.All(g => InstalledByWindowsInstaller(g.ProductCode(Region))))
        {
            Say("the installer data isn't needed: Windows Installer has both products");
            return ([], false);
        }
        var install = new InstallFromMirror(_mirror, _region, "Repair", Serilog.Events.LogEventLevel.Information);
        Status?.Invoke("Downloading the installer data...");
        var dataProgress = progress == null ? null : new InlineProgress<InstallProgress>(p =>
        {
            // Only download updates with a known fraction are forwarded.
            if (p is { Download: true, Fraction: >= 0 })
                progress.Report(new Provenance.Common.Progress.ByteProgress(p.DoneBytes, p.TotalBytes));
        });
        var data = await install.FetchInstallDataAsync(StagingDir,
            include: installDirectX ? null : e => !e.Path.StartsWith("redist/", StringComparison.OrdinalIgnoreCase), dataProgress, ct)
            ?? throw new MirrorUnusableException(install.SkipReason ?? "the mirror has no install data");
        var packages = new List<Package>();
        foreach (var game in GameProduct.All)
        {
            var slug = game.Slug;
            var name = game.Name;
            var gameCode = game.ProductCode(Region);
            var product = products.Single(p => p.Game == game);
            var msi = data.MsiFor(game);
            // Every game's package is read, even one that won't be applied. An unreadable package
            // stops the repair.
            var unusable = InstallFromMirror.ReadPackage(msi, installRoot, game, out var to, out var odd);
            if (unusable != null) throw new MirrorUnusableException(unusable);
            if (!PathInside.Same(to, product.Folder))
            {
                Say($"{name} is not checked: its package installs to {to}, the install is in {product.Folder}");
            }
            else if (InstalledByWindowsInstaller(gameCode))
            {
                Say($"{name} is not checked: Windows Installer has product {gameCode}");
            }
            else
            {
                // These are the files this repair will write: the downloads plus the owned files.
                // A file the package needs that is neither coming nor on disk makes the package
                // unusable, and the repair stops before anything is applied.
                var coming = new HashSet<string>(WorkOf(plan, slug).Select(e => MirrorDownloads.SafePath(product.Folder, e.Path))
                    .Concat(OwnedPaths(plan, product)), StringComparer.OrdinalIgnoreCase);
                var missing = odd.FirstOrDefault(f => !coming.Contains(Path.GetFullPath(f)) && !File.Exists(f));
                if (missing != null)
                {
                    // Inside the product folder the path is shown relative with forward slashes;
                    // otherwise it's shown as it stands.
                    var rel = PathInside.IsUnder(product.Folder, missing) ? Path.GetRelativePath(product.Folder, missing).Replace('\\', '/') : missing;
                    throw new MirrorUnusableException(
                        $"the {name} installer needs {rel}, which is missing, and the mirror's {slug} index {plan.Indexes[slug].Version} does not list it",
                        [rel]);
                }
                var (props, setup) = GameInstaller.DirectApplySetup(msi, installRoot, game, Region);
                packages.Add(new(name, msi, props, setup));
            }
        }
        return (packages, installDirectX);
    }

    /// <summary>Applies the PlayOnline Viewer's queued update files when there are any, returning whether it did</summary>
    private bool ApplyViewerQueue(string viewerDir)
    {
        if (!ViewerQueue.QueuedWorkPending(viewerDir))
            return false;
        ChangingNow();
        Working?.Invoke(GameProduct.Viewer);
        Status?.Invoke($"Finishing the last {GameProduct.Viewer.Name} update...");
        ViewerQueue.ApplyQueued(viewerDir);
        Say($"applied the {GameProduct.Viewer.Name}'s queued update files");
        return true;
    }

    bool _changing;

    void ChangingNow()
    {
        if (_changing) return;
        _changing = true;
        Changing?.Invoke();
    }

    string LocalVersion(PatchProduct product)
    {
        try
        {
            return PatchVer.Read(product);
        }
        catch (InvalidDataException ex)
        {
            // Only unreadable content is tolerated here; an I/O error ends the check.
            Say($"the {product.Name} patch.ver cannot be read ({ex.Message}); the version check sends none");
            return "";
        }
    }

    /// <summary>
    /// Any failure to read the file counts as a wrong version, so the file gets rewritten.
    /// </summary>
    static bool VersionRight(PatchProduct product, string version)
    {
        try
        {
            return PatchVer.Read(product) == version;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            return false;
        }
    }

    PolRegion Region => MirrorLayout.RegionOf(_region);

    /// <summary>The Viewer and the game of the region, in that order</summary>
    PatchProduct[] ProductsOf(string viewerDir, string ffxiDir) =>
    [
        PatchProduct.For(GameProduct.Viewer, viewerDir, viewerDir, Region),
        PatchProduct.For(GameProduct.Game, ffxiDir, viewerDir, Region)
    ];

    /// <summary>
    /// A product absent from the plan has no work.
    /// </summary>
    static IReadOnlyList<MirrorEntry> WorkOf(RepairPlan plan, string slug) =>
        plan.Work.TryGetValue(slug, out var w) ? w : Array.Empty<MirrorEntry>();

    /// <summary>
    /// Shifts a sub-step's progress onto the whole bar. With before 300 and total 1000, a report of
    /// 50 becomes 350/1000.
    /// </summary>
    static IProgress<Provenance.Common.Progress.ByteProgress>? Offset(IProgress<Provenance.Common.Progress.ByteProgress>? progress, long before, long total) =>
        progress == null ? null : new InlineProgress<Provenance.Common.Progress.ByteProgress>(p =>
            progress.Report(new Provenance.Common.Progress.ByteProgress(before + p.Done, total)));

    /// <summary>One product's package read: what to apply it with and where to tell what it put back</summary>
    private sealed record Package(string Name, string Msi,
        Dictionary<string, string> Properties, MsiPackage.UninstallSetup Uninstall);
}

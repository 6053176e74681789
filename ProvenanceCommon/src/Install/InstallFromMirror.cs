namespace Provenance.Common.Install;

using System.Collections.Concurrent;
using Common.Mirror;
using Common.Patcher;
using Common.PolFormat;
using Common.Progress;
using Common.Security;
using Serilog.Events;

/// <summary>Installs from a mirror: the two <c>.msi</c>s and every file those packages install.</summary>
public sealed class InstallFromMirror
{
    private readonly MirrorClient _client;
    private readonly string _region;
    private readonly string _logName;
    private readonly LogEventLevel _logLevel;

    /// <summary>One log line, through Serilog.</summary>
    private void Say(string line) => Serilog.Log.Write(_logLevel, "{Source}: {Message}", _logName, line);
    private const string InstallSlug = "install";

    /// <summary>What the progress says while the install data is prepared.</summary>
    public const string PrepareText = "Getting the download ready...";

    /// <summary>The detail of the download progress: none.</summary>
    public const string DownloadText = "";

    /// <summary>What the first pass says it is doing.</summary>
    private const string ScanText = "Checking the files already downloaded...";

    /// <summary>Which stage is the first pass, so a waiting surface can treat it as preparation.</summary>
    private const string PrepareStage = "Preparing";

    /// <summary>The install region of this mirror's region name.</summary>
    private PolRegion Region => MirrorLayout.RegionOf(_region);

    /// <summary>The server version behind each product's local version. <c>ServerVersion</c> is the seam
    /// the tests fake.</summary>
    public Func<PatchProduct, CancellationToken, string?> ServerVersion { get; init; } = (p, ct) =>
        new PolUpdater(p).Check(PatchVer.ReadOrEmpty(p), ct).Server;

    /// <summary>A product's registered install folder for this mirror's region, Null when there is none.
    /// <c>RegisteredFolder</c> is the seam the tests fake.</summary>
    public Func<GameProduct, string?> RegisteredFolder { get; init; }

    /// <summary>Whether a product code is installed with Windows Installer: when it is, the register's
    /// silence is not permission over it. Asked only where the registration came back empty.</summary>
    public Func<string, bool> InstalledByWindowsInstaller { get; init; } = MsiInstaller.IsInstalled;

    /// <summary>Why the last <see cref="StageAsync"/> or <see cref="FetchInstallDataAsync"/> skipped the
    /// install, when it did.</summary>
    public string? SkipReason { get; private set; }

    /// <summary>Which versions the last stage staged: the index the client fetched per product, with
    /// whether that was the product's server version.</summary>
    public IReadOnlyList<StagedProduct> Staged { get; private set; } = [];

    /// <summary>FFXI's index, when its server version was read and the mirror holds that version.</summary>
    public MirrorIndex? GameIndex { get; private set; }

    public InstallFromMirror(MirrorClient client, string region, string logName = "Mirror install",
        LogEventLevel logLevel = LogEventLevel.Warning)
    {
        _client = client; _region = region; _logName = logName; _logLevel = logLevel;
        RegisteredFolder = product => PolPaths.TryGetInstallFolder(Region, product);
    }

    /// <summary>
    /// Fetches the install data, reads each product's MSI for its install folder and targets, and checks
    /// them against what is already registered: installing over a different registered folder, over a
    /// registration whose key file is missing, or over an unregistered Windows Installer product is
    /// skipped. Each product then stages at its server version when the mirror holds it, else at the
    /// mirror's newest, and the files of both products download in one fetch. Stages but installs
    /// nothing: the caller runs the two <c>.msi</c>s, then calls <see cref="WriteVersions"/> once every
    /// product's files are in place. Returns Null, with <see cref="SkipReason"/> set, when skipped.
    /// </summary>
    public async Task<string?> StageAsync(string stagingDir, string installRoot,
        IProgress<InstallProgress>? progress, CancellationToken ct)
    {
        // Cleared first so a skipped or failed run never leaves the previous run's Staged or
        // GameIndex behind; with Staged empty, WriteVersions records nothing.
        Staged = [];
        SkipReason = null;
        GameIndex = null;
        var data = await FetchInstallDataAsync(stagingDir, null, progress, ct);
        if (data is null) return null;
        var pointer = data.Pointer;

        // Every product's install target before anything is staged, so an unusable product cannot
        // leave the other one's files behind.
        var products = GameProduct.All;
        var folders = new string[products.Count];
        // Kept per product for the Unlisted check in the second loop, which runs only when every
        // product got through this loop.
        var targets = new List<string>?[products.Count];
        for (var i = 0; i < products.Count; i++)
        {
            var product = products[i];
            var name = product.Name;
            var unusable = ReadPackage(data.MsiFor(product), installRoot, product, out var folder, out var paths);
            targets[i] = paths;
            // The first unusable product ends the run before either product's files are fetched.
            if (unusable is not null) return Skip<string>(unusable);
            var registered = RegisteredFolder(product);
            if (registered is not null)
            {
                // A registration pointing at a different folder than the package installs to is
                // left alone rather than moved.
                if (!PathInside.Same(registered, folder))
                    return Skip<string>($"{name} is already registered in {registered}");
                if (!File.Exists(Path.Combine(folder, product.KeyFile)))
                    return Skip<string>($"{name} is registered in {registered}, but {product.KeyFile} is missing there");
            }
            else if (InstalledByWindowsInstaller(product.ProductCode(Region)))
                return Skip<string>($"{name} is installed with Windows Installer, but its install folder is not registered");
            folders[i] = folder;
        }
        // The first product's folder is the viewer folder for every PatchProduct and for the
        // queued viewer patch, so the order of GameProduct.All matters here.
        var viewerDir = folders[0];

        var plans = new List<(StagedProduct Product, MirrorIndex Index, string Name)>();
        for (var i = 0; i < products.Count; i++)
        {
            // The product's index: its server version when that reads, else the mirror's newest.
            var slug = products[i].Slug;
            var name = products[i].Name;
            var product = PatchProduct.For(products[i], folders[i], viewerDir, Region);
            progress?.Report(new InstallProgress(PrepareStage, $"Checking the {name} version...", -1, 0, 0));
            string? server = null;
            try
            {
                // ServerVersion is synchronous, so it runs off the caller's thread. A token
                // cancelled before it starts cancels the task.
                server = await Task.Run(() => ServerVersion(product, ct), ct);
            }
            catch (Exception e) when (e is IOException or System.Net.Sockets.SocketException
                or InvalidDataException)
            {
                Say($"the {name} version check failed ({e.Message}); installing the mirror's newest version");
            }
            var index = server is null
                ? null
                : await _client.GetIndexAsync(_region, slug, server, ct);
            if (index is null)
            {
                // Reached when the server version could not be read or the mirror lacks it.
                if (!pointer.Versions.TryGetValue(slug, out var newest))
                    return Skip<string>($"the mirror pointer names no {slug} version");
                index = await _client.GetIndexAsync(_region, slug, newest, ct);
                if (index is null)
                    return Skip<string>($"the {slug} index {newest} is missing or failed verification");
                if (server is not null)
                    Say($"the mirror does not have {name} {server} yet; installing {newest}, and the first update brings it current");
            }
            // GameIndex is set only for the game staged at its server version; a fallback to the
            // newest leaves it Null.
            if (products[i] == GameProduct.Game && index.Version == server) GameIndex = index;
            var unusableFiles = MirrorDownloads.Unusable(folders[i], index);
            if (unusableFiles is not null) return Skip<string>(unusableFiles);
            // An install target the index does not list, or one outside the product folder, cannot be
            // staged from this index.
            var unlisted = Unlisted(folders[i], targets[i]!, index);
            // Skipping here keeps the package from installing a file this index cannot keep
            // current.
            if (unlisted is not null)
            {
                var reason = $"the {slug} index {index.Version} does not list {unlisted}, which the {name} package installs";
                Say(reason);
                return Skip<string>(reason);
            }
            // Current is true only when the staged index is the version the server reported.
            plans.Add((new StagedProduct(slug, product, index.Version, server == index.Version), index, name));
        }

        // One download for the pair.
        await FetchAsync([.. plans.Select(p => (Folder: p.Product.Product.Folder, p.Index, p.Name, true))],
            progress, ct);

        // A queued viewer patch applies before the versions are recorded.
        if (ViewerQueue.QueuedWorkPending(viewerDir)) ViewerQueue.ApplyQueued(viewerDir);

        // Set only after the download succeeded. A FetchAsync throw leaves Staged empty.
        Staged = [.. plans.Select(p => p.Product)];
        return stagingDir;
    }

    /// <summary>Records what <see cref="StageAsync"/> staged, once every product's files are in place.
    /// Separate from staging so the installs land first: an install that then fails leaves the
    /// record — and the version it names — where it was.</summary>
    public void WriteVersions()
    {
        foreach (var p in Staged) PatchVer.Write(p.Product, p.Version);
    }

    /// <summary>
    /// The install data (pointer, version and the two MSIs), verified and downloaded into
    /// <paramref name="stagingDir"/>, or Null, with <see cref="SkipReason"/> set, where nothing usable is
    /// hosted. <paramref name="include"/>, when given, limits which of the install index's files download.
    /// </summary>
    internal async Task<InstallData?> FetchInstallDataAsync(string stagingDir, Func<MirrorEntry, bool>? include,
        IProgress<InstallProgress>? progress, CancellationToken ct)
    {
        // Cleared here too, since this method is also called without StageAsync.
        SkipReason = null;
        progress?.Report(new InstallProgress("Preparing", PrepareText, -1, 0, 0));
        var pointer = await _client.GetPointerAsync(_region, ct);
        if (pointer is null) return Skip<InstallData>($"the mirror has no valid pointer for {_region}");
        if (!pointer.Versions.TryGetValue(InstallSlug, out var installVersion))
            return Skip<InstallData>($"the mirror pointer names no install data");
        var index = await _client.GetIndexAsync(_region, InstallSlug, installVersion, ct);
        if (index is null)
            return Skip<InstallData>($"the install index {installVersion} is missing or failed verification");
        // The staging folder is checked before anything is downloaded into it.
        var dirty = MirrorDownloads.Unusable(stagingDir, index);
        if (dirty is not null) return Skip<InstallData>(dirty);
        // A filtered copy: the scan and the download below see only the included files.
        if (include is not null)
            index = index with { Files = [.. index.Files.Where(include)] };
        await FetchAsync([(stagingDir, index, "installer", false)], progress, ct);
        try
        {
            // A missing package becomes a skip with a reason instead of an exception.
            var (viewer, ffxi) = GameInstaller.FindPackages(stagingDir);
            return new InstallData(pointer, installVersion, viewer, ffxi);
        }
        catch (FileNotFoundException e)
        {
            return Skip<InstallData>($"the install data {installVersion} is unusable: {e.Message}");
        }
    }

    /// <summary>Reads an MSI's install targets against <paramref name="installRoot"/>, naming it in
    /// any reason. <paramref name="folder"/> is the product's folder the targets fall in, and
    /// <paramref name="targets"/> the paths <see cref="MsiPackage.Targets(string)"/> hands back.</summary>
    internal static string? ReadPackage(string msi, string installRoot, GameProduct product, out string folder,
        out List<string> targets)
    {
        var who = product.Name;
        // The out values are set before the try, so every early return leaves an empty folder and
        // no targets.
        folder = "";
        targets = [];
        try
        {
            using var package = new MsiPackage(msi);
            var unsupported = package.Supported();
            if (unsupported is not null) return $"the {who} package uses {unsupported}";
            targets = [.. package.Targets(installRoot).Select(t => t.Item1)];
        }
        catch (InvalidDataException e)
        {
            return $"the {who} package cannot be read: {e.Message}";
        }
        // ProductFolder sets folder. Its reason is appended to "the <name> package".
        var outside = MsiPackage.ProductFolder(targets, installRoot, product.KeyFile, out folder);
        return outside is null ? null : $"the {who} package {outside}";
    }

    /// <summary>Records why the install was skipped and returns Null for the method's caller.</summary>
    private T? Skip<T>(string reason) where T : class
    {
        SkipReason = reason;
        return null;
    }

    /// <summary>The first install target the index does not list, if any: including one outside
    /// <paramref name="folder"/>, which this index cannot account for. Case-insensitive, like Windows
    /// paths.</summary>
    private static string? Unlisted(string folder, IEnumerable<string> targets, MirrorIndex index)
    {
        // Index paths are relative with forward slashes. Example: a target C:\G\FFXI\data\a.dat
        // under C:\G\FFXI is looked up as "data/a.dat".
        var listed = new HashSet<string>([.. index.Files.Select(f => f.Path)], StringComparer.OrdinalIgnoreCase);
        foreach (var target in targets)
        {
            // A target outside the folder is returned as its full path, and an unlisted one inside
            // it as its relative path.
            if (!PathInside.IsUnder(folder, target)) return target;
            var path = Path.GetRelativePath(folder, target).Replace('\\', '/');
            if (!listed.Contains(path)) return path;
        }
        return null;
    }

    /// <summary>Downloads the given indexes' files into each folder, after scanning what is already
    /// there. Files that could not be written throw an <see cref="IOException"/>; files that could not
    /// be downloaded throw <see cref="MirrorUnusableException"/>.</summary>
    private async Task FetchAsync(IReadOnlyList<(string Folder, MirrorIndex Index, string Name, bool Ffxi)> work,
        IProgress<InstallProgress>? progress, CancellationToken ct)
    {
        // One scan per folder before anything downloads, so the detail counts against the run's true total.
        var entries = new List<IReadOnlyList<MirrorEntry>>();
        foreach (var (folder, index, _, _) in work)
        {
            progress?.Report(new InstallProgress(PrepareStage, ScanText, -1d, 0, 0));
            // Scan progress runs against the total size of every file in the index, not only the
            // missing ones.
            entries.Add(await MirrorDownloads.ScanAsync(folder, index,
                Bytes(progress, PrepareStage, ScanText, index.Files.Sum(f => f.Size)), ct, true));
        }

        for (var i = 0; i < work.Count; i++)
        {
            var (folder, index, name, ffxi) = work[i];
            var label = ffxi ? $"Downloading {name}" : "Downloading the installer data";
            // Only what the scan left to fetch, so files already present add nothing to the total.
            var needed = MirrorDownloads.DownloadSize(entries[i]);
            progress?.Report(new InstallProgress(label, DownloadText, 0, 0, needed, true));
            // Fresh bytes make the product folder's recorded version stale.
            if (ffxi && entries[i].Count > 0) PatchVer.Drop(folder);
            // Concurrent, so onFailure may be called from several downloads at once.
            var reasons = new ConcurrentDictionary<string, Exception>(StringComparer.OrdinalIgnoreCase);
            var failed = await MirrorDownloads.DownloadAllAsync(_client, _region, folder, entries[i],
                progress: Bytes(progress, label, DownloadText, needed, download: true), ct: ct,
                onFailure: (file, ex) =>
                {
                    reasons[file.Path] = ex;
                    Say($"{index.Product} file {file.Path} failed: {ex.GetType().Name}: {ex.Message}");
                },
                onRetry: (file, attempt, ex) => Say(
                    $"{index.Product} file {file.Path} attempt {attempt} failed, trying again: {ex.GetType().Name}: {ex.Message}"));
            // Any failure throws below, so folders later in the work list are not downloaded.
            if (failed.Count == 0) continue;
            var names = failed.Select(f => f.Path).ToList();
            var listed = MirrorDownloads.NameList(names, 10);
            // A file that cannot be written (disk space, full or read-only media) is the user's to fix.
            if (names.Any(f => reasons.TryGetValue(f, out var why) && MirrorFailure.IsLocal(why)))
                throw Shown.Mark(new IOException($"{names.Count} {name} " +
                    $"{(names.Count == 1 ? "file" : "files")} couldn't be written: {listed}. " +
                    "Free up some space or close whatever's using them, then try again."));
            throw new MirrorUnusableException(
                $"{names.Count} {name} file(s) could not be downloaded: {listed}.", names);
        }
    }

    /// <summary>Byte progress reported as <see cref="InstallProgress"/> of <paramref name="stage"/>, as a
    /// fraction of <paramref name="total"/>; Null when there is no progress to report to.</summary>
    private static IProgress<ByteProgress>? Bytes(IProgress<InstallProgress>? progress, string stage,
        string text, long total, bool download = false)
        => progress is null ? null
            : new InlineProgress<ByteProgress>(p => progress.Report(new InstallProgress(stage, text,
                total > 0 ? (double)p.Done / total : 1, p.Done, total, download)));
}

/// <summary>The two MSIs in a staging folder.</summary>
internal sealed record InstallData(MirrorPointer Pointer, string Version, string ViewerMsi, string FfxiMsi)
{
    /// <summary>The MSI carrying <paramref name="product"/>'s files: the viewer MSI for the viewer, the
    /// FFXI MSI for every other product. Keeps the two-MSI structure in one place rather than leaking it
    /// into callers.</summary>
    public string MsiFor(GameProduct product)
        => product == GameProduct.Viewer ? ViewerMsi : FfxiMsi;
}

/// <summary>Removal of an install's working files.</summary>
public static class InstallParts
{
    /// <summary>Best-effort recursive delete, logged rather than thrown so a locked file never sinks a
    /// completed or failed install.</summary>
    public static void RemoveDir(string dir)
    {
        // Any exception is logged, including one from a directory that is already gone.
        try { Directory.Delete(dir, true); }
        catch (Exception e) { Serilog.Log.Warning(e, "Could not remove {Dir}", dir); }
    }

    /// <summary>Deletes the decompressed tree and the downloaded and half-downloaded parts, best effort.</summary>
    public static void RemoveParts(string work, PolRegion region)
    {
        var unpacked = Path.Combine(work, "unpacked");
        if (Directory.Exists(unpacked)) RemoveDir(unpacked);
        // Each part is deleted along with its .part partial. File.Delete on a missing file does
        // not throw, so absent parts are skipped quietly.
        foreach (var file in GameInstaller.PartsFor(region).SelectMany(p => new[] { p.FileName, p.FileName + ".part" }))
            try { File.Delete(Path.Combine(work, file)); }
            catch (Exception e) { Serilog.Log.Warning(e, "Could not remove {Part}", file); }
    }
}

/// <summary>The index each product's install resolved to, and whether that is the product's server version.</summary>
public sealed record StagedProduct(string Slug, PatchProduct Product, string Version, bool Current);

using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using Microsoft.Win32;
using SharpCompress.Archives.Rar;
using SharpCompress.Common;
using SharpCompress.Readers;
using Provenance.Common.PolFormat;
using Provenance.Common.Progress;
using Provenance.Common.Security;

namespace Provenance.Common.Install;

/// <summary>
/// Fetches and unpacks the FFXI Full Setup installer, then runs what's inside it.
///
/// The installer is split into numbered parts. Each one is checked against its known
/// size and MD5 before the volumes are opened together as one RAR archive.
/// </summary>
public sealed class GameInstaller
{
    public static bool CanInstall(PolRegion region) => GameProduct.Installs(region);

    // How much room the unpacked installer needs to itself.
    public const long RequiredFreeBytes = 25L * 1024 * 1024 * 1024;

    const string NeedsAdmin = "Windows didn't let Provenance save where the game is installed.";

    readonly HttpClient _http;

    public GameInstaller(HttpClient? http = null)
    {
        // Decompression stays off so the bytes written match the server's file exactly. The size
        // check, the MD5 and the Range offsets all depend on that.
        _http = http ?? new HttpClient(
            new SocketsHttpHandler { AutomaticDecompression = DecompressionMethods.None })
            // No overall timeout, so a download is allowed to take as long as it needs.
            // The idle timeout below is what notices one that's gone quiet.
            { Timeout = Timeout.InfiniteTimeSpan };
    }

    // How long a part download can go without receiving a single byte. Downloads are
    // allowed to take hours, so there's no overall deadline, but one that stops
    // arriving has to be noticed rather than left spinning forever.
    public static TimeSpan IdleTimeout { get; set; } = TimeSpan.FromSeconds(30);

    public static IReadOnlyList<GamePart> PartsFor(PolRegion region)
    {
        var (tag, files) = region switch
        {
            PolRegion.Japan => ("jp", JpParts),
            PolRegion.Europe => ("eu", EuParts),
            _ => ("us", UsParts),
        };
        return files.Select((p, i) =>
        {
            // The tag is lowercase in the path and uppercase in the name. For Europe, index 0
            // gives FFXIFullSetup_EU.part1.exe and index 1 gives FFXIFullSetup_EU.part2.rar. Any
            // region not listed falls back to the US set.
            var name = $"FFXIFullSetup_{tag.ToUpperInvariant()}.part{i + 1}." + (i == 0 ? "exe" : "rar");
            return new GamePart(name, new Uri("https://gdl.square-enix.com/ffxi/download/" + tag + "/" + name), p.Size, p.Md5);
        }).ToList();
    }

    /// <summary>
    /// For the US set this is 1,610,626,088 + 3 × 1,610,612,736 + 1,291,746,416 = 7,734,210,712
    /// bytes.
    /// </summary>
    public static long TotalBytes(PolRegion region) => PartsFor(region).Sum(p => p.Size);

    /// <summary>
    /// Downloads one part, picking up where it left off.
    ///
    /// When <paramref name="destDir"/> already holds some of it the request is made
    /// with a Range header and what comes back is appended. If the server answers 200
    /// rather than 206 the download is started over. The MD5 is checked on the whole
    /// thing before the part is accepted.
    /// </summary>
    public async Task DownloadPartAsync(GamePart part, string destDir, IProgress<long>? bytes, CancellationToken ct)
    {
        Directory.CreateDirectory(destDir);
        var final = Path.Combine(destDir, part.FileName);
        // A file only gets this name through VerifyAndMove, so a matching size skips the hash
        // here. ExtractAsync hashes it again before unpacking.
        if (File.Exists(final) && new FileInfo(final).Length == part.Size)
        {
            // The whole part is reported, so the caller's running total still advances for parts
            // that were already done.
            bytes?.Report(part.Size);
            return;
        }

        var partial = final + ".part";
        var have = File.Exists(partial) ? new FileInfo(partial).Length : 0;
        // A partial longer than the part can't be a prefix of it, so it's thrown away.
        if (have > part.Size) { File.Delete(partial); have = 0; }
        using var md5 = IncrementalHash.CreateHash(HashAlgorithmName.MD5);

        // Already all there, so it only has to be hashed.
        if (have == part.Size)
        {
            await using (var src = new FileStream(partial, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20, true))
            {
                var buffer = new byte[1 << 20];
                int read;
                while ((read = await src.ReadAsync(buffer, ct)) > 0)
                    md5.AppendData(buffer, 0, read);
            }
            bytes?.Report(part.Size);
            VerifyAndMove(part, md5, partial, final);
            return;
        }

        using var idle = CancellationTokenSource.CreateLinkedTokenSource(ct);
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, part.Url);
            if (have > 0)
                req.Headers.Range = new RangeHeaderValue(have, null);

            // SendAsync returns when the response headers arrive, so the idle timeout
            // covers the wait for them too.
            idle.CancelAfter(IdleTimeout);
            using var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, idle.Token);
            // The timer is stopped between reads, so time spent writing to disk and hashing
            // doesn't count against the idle limit.
            idle.CancelAfter(Timeout.InfiniteTimeSpan);

            // 416 means the range asked for doesn't fit the file on the server, so
            // what's on disk is thrown away and the part fetched again from the start.
            if (resp.StatusCode == System.Net.HttpStatusCode.RequestedRangeNotSatisfiable)
            {
                File.Delete(partial);
                // After the delete the recursive call sees no partial, so it sends no Range header
                // and starts from zero. The md5 built up in this call is never used.
                await DownloadPartAsync(part, destDir, bytes, ct);
                return;
            }
            resp.EnsureSuccessStatusCode();

            // A server may ignore the Range header and send the whole file with 200. In that case
            // what's on disk is discarded and the file is rewritten from byte 0.
            var ranged = have > 0 && resp.StatusCode == System.Net.HttpStatusCode.PartialContent;
            if (!ranged) have = 0;

            await using var body = await resp.Content.ReadAsStreamAsync(ct);
            // A ranged resume opens with ReadWrite and OpenOrCreate so the existing bytes survive
            // and can be read back for the hash. A fresh download truncates with Create.
            await using var dest = ranged
                ? new FileStream(partial, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, 1 << 20, true)
                : new FileStream(partial, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20, true);

            var buffer = new byte[1 << 20];
            // Starts at what was already on disk, so progress reports the position within the
            // whole part, not bytes fetched this session.
            long written = have;

            // What was already on disk goes into the hash first, which also leaves the
            // stream at its end for the append.
            if (ranged)
            {
                int got;
                while ((got = await dest.ReadAsync(buffer, ct)) > 0)
                    md5.AppendData(buffer, 0, got);
            }

            while (true)
            {
                idle.CancelAfter(IdleTimeout);
                var read = await body.ReadAsync(buffer, idle.Token);
                idle.CancelAfter(Timeout.InfiniteTimeSpan);
                if (read == 0) break;
                await dest.WriteAsync(buffer.AsMemory(0, read), ct);
                md5.AppendData(buffer, 0, read);
                written += read;
                // A body longer than the part stops the loop here. The extra bytes are already
                // hashed, so the check that follows fails and deletes the partial rather than
                // accepting an oversized file.
                if (written > part.Size) break;
                bytes?.Report(written);
            }
        }
        catch (OperationCanceledException ex) when (!ct.IsCancellationRequested)
        {
            throw new TimeoutException($"{part.FileName} stopped downloading, nothing came for {IdleTimeout.TotalSeconds:0} seconds", ex);
        }
        VerifyAndMove(part, md5, partial, final);
    }

    static void VerifyAndMove(GamePart part, IncrementalHash md5, string partial, string dest)
    {
        var hash = Convert.ToHexString(md5.GetHashAndReset());
        // ToHexString gives uppercase, while the tables hold lowercase, hence the case-insensitive
        // compare.
        if (!hash.Equals(part.Md5, StringComparison.OrdinalIgnoreCase))
        {
            File.Delete(partial);
            throw Shown.Mark(new InvalidDataException(
                $"The installer part {part.FileName} didn't match the one this version of Provenance installs, please try again, and if it keeps happening, check for a Provenance update."));
        }
        // overwrite replaces any file of the wrong size left under the final name.
        File.Move(partial, dest, overwrite: true);
    }

    /// <summary>
    /// Downloads every part for a region and unpacks it.
    /// </summary>
    public Task<string> DownloadAndExtractAsync(PolRegion region, string partsDir, string unpackedDir, DownloadSteps steps, CancellationToken ct)
        => DownloadAndExtractAsync(PartsFor(region), partsDir, unpackedDir, steps, ct);

    internal async Task<string> DownloadAndExtractAsync(IReadOnlyList<GamePart> parts, string partsDir, string unpackedDir, DownloadSteps steps, CancellationToken ct)
    {
        var total = parts.Sum(p => p.Size);
        // Parts that are already complete are skipped by DownloadPartAsync, so a second pass only
        // fetches the part the check deleted. A second DamagedPartException fails the filter below
        // and propagates.
        for (var attempt = 1; ; attempt++)
        {
            steps.Downloading?.Invoke();
            var doneBefore = 0L;
            for (var i = 0; i < parts.Count; i++)
            {
                // Each part's progress starts from the bytes before it. For the US set, the third
                // part starts at 1,610,626,088 + 1,610,612,736 = 3,221,238,824.
                var p = steps.Part?.Invoke(new PartStep(parts[i], i, parts.Count, doneBefore, total));
                await DownloadPartAsync(parts[i], partsDir, p, ct);
                doneBefore += parts[i].Size;
            }

            steps.Unpacking?.Invoke();
            try
            {
                // The parts are hashed again inside ExtractAsync, because files on disk can change
                // between downloading and unpacking.
                return await ExtractAsync(parts, partsDir, unpackedDir, steps.UnpackProgress?.Invoke(), ct, steps.CheckProgress?.Invoke());
            }
            // One damaged part means redownloading that part, and a second damaged
            // one is the end of the road rather than a loop.
            catch (DamagedPartException ex) when (attempt < 2)
            {
                steps.Damaged?.Invoke(ex);
            }
        }
    }

    /// <summary>
    /// Overload for callers that have downloaded the parts themselves.
    /// </summary>
    public Task<string> ExtractAsync(string downloadDir, string unpackedDir, PolRegion region,
        IProgress<ByteProgress>? progress, CancellationToken ct,
        IProgress<ByteProgress>? checkProgress = null) =>
        ExtractAsync(PartsFor(region), downloadDir, unpackedDir, progress, ct, checkProgress);

    internal Task<string> ExtractAsync(IReadOnlyList<GamePart> parts, string downloadDir, string unpackedDir,
        IProgress<ByteProgress>? progress, CancellationToken ct,
        IProgress<ByteProgress>? checkProgress = null)
    {
        // Off the caller's thread, so that a screen in front can keep repainting and
        // its Cancel button can still be used.
        return Task.Run(() =>
        {
            // On the damaged path the list is cleared after disposing, so this finally has nothing
            // left to close.
            var volumes = new List<FileStream>();
            try
            {
                // Kept open for the whole unpack, because SharpCompress reads the volumes
                // lazily.
                foreach (var part in parts)
                {
                    var path = Path.Combine(downloadDir, part.FileName);
                    if (!File.Exists(path))
                        throw Shown.Mark(new FileNotFoundException($"Couldn't find the installer part {part.FileName}. Press Try again to download it."));
                    volumes.Add(new FileStream(path, FileMode.Open, FileAccess.Read,
                        FileShare.Read, 1 << 20));
                }

                // Taken from the files on disk rather than the expected sizes, so the check's
                // progress reaches exactly 100% even if a part is the wrong length.
                var totalBytes = volumes.Sum(f => f.Length);

                // Every part is checked once more before unpacking. One caller's counter
                // runs across all of them, so what's shown doesn't restart per volume.
                var hashed = 0L;
                var readBuffer = new byte[1 << 20];
                for (var i = 0; i < parts.Count; i++)
                {
                    using var md5 = IncrementalHash.CreateHash(HashAlgorithmName.MD5);
                    int got;
                    while ((got = volumes[i].Read(readBuffer, 0, readBuffer.Length)) > 0)
                    {
                        // Cancellation is checked once per 1 MiB read.
                        ct.ThrowIfCancellationRequested();
                        md5.AppendData(readBuffer, 0, got);
                        hashed += got;
                        checkProgress?.Report(new ByteProgress(hashed, totalBytes));
                    }
                    var length = volumes[i].Length;
                    var hash = Convert.ToHexString(md5.GetHashAndReset());
                    if (length != parts[i].Size || !hash.Equals(parts[i].Md5, StringComparison.OrdinalIgnoreCase))
                    {
                        // Closed before the file goes, because a locked one refuses to
                        // delete and the redownload then reads the broken copy again.
                        var bad = volumes[i].Name;
                        volumes.ForEach(f => f.Dispose());
                        volumes.Clear();
                        File.Delete(bad);
                        throw new DamagedPartException(parts[i].FileName);
                    }
                    // Hashing left the volume at its end. It's rewound so the archive reads it
                    // from the start.
                    volumes[i].Position = 0;
                }
                return Unpack(volumes, unpackedDir, progress, ct);
            }
            finally
            {
                volumes.ForEach(f => f.Dispose());
            }
        }, ct);
    }

    static string Unpack(List<FileStream> volumes, string unpackedDir,
        IProgress<ByteProgress>? progress, CancellationToken ct)
    {
        // From an empty folder each time, so nothing left from an earlier unpack gets
        // mixed in.
        if (Directory.Exists(unpackedDir)) Directory.Delete(unpackedDir, true);
        Directory.CreateDirectory(unpackedDir);

        // Passed as the volumes themselves rather than a concatenated stream.
        var readerOptions = new ReaderOptions
        {
            LookForHeader = true,
            LeaveStreamOpen = true,
        };

        // LeaveStreamOpen keeps the archive from disposing the volumes. The finally in
        // ExtractAsync owns and closes them.
        using var archive = RarArchive.Open(volumes, readerOptions);
        // Directories are created from the file paths, so their entries are skipped.
        var files = archive.Entries.Where(e => !e.IsDirectory).ToList();
        var totalUnpacked = files.Sum(e => e.Size);
        long done = 0;

        // Extracting a file at a time rather than WriteToDirectory, which doesn't take
        // a CancellationToken and so can't be stopped from the UI at all.
        var buffer = new byte[1 << 20];
        foreach (var entry in files)
        {
            ct.ThrowIfCancellationRequested();
            // The key can't be used as-is, since an entry named ..\..\Windows\... would
            // land outside the folder.
            var target = PathInside.Collapse(unpackedDir, entry.Key)
                ?? throw new InvalidDataException($"The installer archive holds an unsafe path: {entry.Key}");
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);

            using (var input = entry.OpenEntryStream())
            using (var output = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1 << 20))
            {
                int read;
                while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    ct.ThrowIfCancellationRequested();
                    output.Write(buffer, 0, read);
                    done += read;
                    progress?.Report(new ByteProgress(done, totalUnpacked));
                }
            }

            // An entry that came out short means the archive was wrong.
            if (new FileInfo(target).Length != entry.Size)
                throw new InvalidDataException($"{entry.Key} did not unpack completely.");
        }

        // Only the top folder and the folders directly under it are searched.
        if (File.Exists(Path.Combine(unpackedDir, "FFXISetup.exe"))) return unpackedDir;

        // Otherwise take the first folder one level down that contains it.
        return Directory.GetDirectories(unpackedDir)
                   .FirstOrDefault(d => File.Exists(Path.Combine(d, "FFXISetup.exe")))
               ?? throw new InvalidDataException("The unpacked installer has no FFXISetup.exe.");
    }

    // ── running the installers themselves ────────────────────────────────────

    /// <summary>
    /// Installs the DirectX runtime if it's missing, turns on DirectPlay and then
    /// applies the viewer and the game, into <paramref name="installRoot"/>.
    ///
    /// Everything here waits until the process it started has stopped, and says so
    /// as it goes. Viewer first, because the game goes beside wherever the viewer
    /// ended up.
    /// </summary>
    public async Task<IReadOnlyList<string>> RunInstallAsync(string unpackedDir, string installRoot,
        string logDir, PolRegion region, IProgress<InstallProgress> progress, CancellationToken ct, bool payloadInPlace = false)
    {
        var warnings = new List<string>();
        Directory.CreateDirectory(installRoot);
        Directory.CreateDirectory(logDir);

        var dxsetup = Path.Combine(unpackedDir, "redist", "Directx_Jun2010", "DXSETUP.exe");
        // When DXSETUP.exe isn't in the unpacked installer, this step is skipped and nothing is
        // reported.
        if (File.Exists(dxsetup) && DirectXJun2010Present())
        {
            Say(progress, "The DirectX runtime is already installed.");
        }
        else if (File.Exists(dxsetup))
        {
            Say(progress, "Installing the DirectX runtime...");
            await RunDirectXAsync(dxsetup, warnings, ct,
                () => Say(progress, "The install will stop once the DirectX runtime has finished installing."));
        }

        // DISM lives in System32, and without the explicit path a 32-bit Provenance on
        // 64-bit Windows can get redirected and look for the wrong one.
        var dism = Path.Combine(AppPaths.Windows,
            Environment.Is64BitOperatingSystem && !Environment.Is64BitProcess ? "Sysnative" : "System32",
            "dism.exe");
        var restartPending = false;
        // If dism.exe isn't found, DirectPlay is neither turned on nor warned about.
        if (File.Exists(dism))
        {
            Say(progress, "Turning on DirectPlay...");
            // /all also enables any parent features DirectPlay depends on. /NoRestart keeps DISM
            // from rebooting, and the restart is reported through code 3010 instead.
            var code = await RunAsync(dism, "/online /Enable-Feature /all /FeatureName:DirectPlay /NoRestart", ct,
                () => Say(progress, "The install will stop once Windows has finished turning on DirectPlay."));

            // 3010 means a restart is required, which isn't a failure.
            if (code == 3010) restartPending = true;
            else if (code != 0)
                throw Shown.Mark(new InvalidOperationException($"Windows couldn't turn on DirectPlay, which FINAL FANTASY XI needs (DISM code {code})."));
        }

        await InstallPackageAsync(Package(unpackedDir, GameProduct.Viewer), GameProduct.Viewer, region, installRoot, Path.Combine(logDir, GameProduct.Viewer.LogFile), progress, warnings, ct, payloadInPlace);

        // Read back after the viewer rather than taken from installRoot, because the
        // folder the viewer recorded wins.
        var viewerRoot = PolPaths.TryGetInstallFolder(region, GameProduct.Viewer);
        if (viewerRoot is not null)
        {
            // The recorded folder is taken as two levels below the install root. For D:\X\A\B\,
            // trimming makes GetParent give D:\X\A, and .Parent gives D:\X. Without the trim,
            // GetParent would only strip the trailing slash.
            var parent = Directory.GetParent(viewerRoot.TrimEnd('\\'))?.Parent;
            if (parent is not null && !PathInside.Same(parent.FullName, installRoot))
            {
                warnings.Add($"The {GameProduct.Viewer.Name} was already installed in {parent.FullName}, so {GameProduct.Game.Name} was installed there too.");
                installRoot = parent.FullName;
            }
        }

        await InstallPackageAsync(Package(unpackedDir, GameProduct.Game), GameProduct.Game, region, installRoot, Path.Combine(logDir, GameProduct.Game.LogFile), progress, warnings, ct, payloadInPlace);

        if (restartPending)
            warnings.Add("Restart Windows before you play, because DirectPlay (which the game needs) only turns on after a restart.");

        return warnings;
    }

    /// <summary>
    /// Whether the DirectX Jun2010 runtime's own files are installed on the machine.
    /// </summary>
    public static bool DirectXJun2010Present()
    {
        var sys = AppPaths.SystemX86;
        return new[] { "d3dx9_43.dll", "xinput1_3.dll", "D3DCompiler_43.dll", "d3dx11_43.dll", "XAudio2_7.dll", "X3DAudio1_7.dll" }
            .All(f => File.Exists(Path.Combine(sys, f)));
    }

    internal static async Task RunDirectXAsync(string dxsetup, List<string> warnings, CancellationToken ct,
        Action? stopping = null)
    {
        var code = await RunAsync(dxsetup, "/silent", ct, stopping);
        if (code != 0)
            warnings.Add($"The DirectX runtime installer stopped with code {code}. Game controllers in XInput mode might need it.");
    }

    static void Say(IProgress<InstallProgress>? progress, string text, double fraction = -1, GameProduct? product = null)
        => progress?.Report(new InstallProgress("Installing", text, fraction, 0, 0, false, product));

    // Applied directly from the package rather than run through its installer.
    static async Task InstallPackageAsync(string msi, GameProduct product, PolRegion region, string installRoot,
        string logPath, IProgress<InstallProgress>? progress, List<string> warnings, CancellationToken ct,
        bool payloadInPlace)
    {
        var name = product.Name;

        // && binds tighter than ||. A product counts as installed when its product code is
        // registered, or when its recorded folder holds its key file.
        if (MsiInstaller.IsInstalled(product.ProductCode(region))
            || PolPaths.TryGetInstallFolder(region, product) is { } root && File.Exists(Path.Combine(root, product.KeyFile)))
        {
            Say(progress, $"{name} is already installed.", 1, product);
            warnings.Add($"{name} was already installed, so it's been left as it is.");
            return;
        }

        Say(progress, $"Preparing {name}...", -1, product);

        var report = new Progress<ByteProgress>(p => progress?.Report(new InstallProgress("Installing",
            $"Installing {name}: {ByteText.GbNumber(p.Done, 2)} of {ByteText.GbNumber(p.Total, 2)} GB",
            p.Total > 0 ? (double)p.Done / p.Total : -1, p.Done, p.Total, false, product)));

        var (props, unShield) = DirectApplySetup(msi, installRoot, product, region);
        var result = await Task.Run(() =>
        {
            using var package = new MsiPackage(msi);
            return package.Apply(installRoot, props, report, ct, 4, null, unShield,
                text => Say(progress, $"{name}: {text}", -1, product), payloadInPlace, false);
        }, ct);

        // Each run overwrites the log for that product.
        File.WriteAllText(logPath,
            $"{name} applied directly: {result.Files:N0} files ({result.Bytes:N0} bytes), {result.RegistryValues} registry values, {result.Classes} COM classes, {result.TypeLibs} type libraries, {result.Shortcuts} shortcuts.\r\n");
    }

    internal static (Dictionary<string, string> Properties, MsiPackage.UninstallSetup Uninstall) DirectApplySetup(
        string msi, string installRoot, GameProduct product, PolRegion region)
    {
        var shortcutState = "1";

        var props = new Dictionary<string, string>
        {
            // Per machine.
            ["ALLUSERS"] = "1",
            [product.ShortcutProperty] = shortcutState,
        };

        // The product's own uninstaller, shipped beside Provenance.
        var native = Path.Combine(AppContext.BaseDirectory, "native", product.Uninstaller);
        if (!File.Exists(native))
            throw Shown.Mark(new FileNotFoundException(
                "Some of Provenance's own files are missing. Reinstall Provenance, then try again."));
        var uninstall = new MsiPackage.UninstallSetup(native,
            Path.Combine(installRoot, "Uninstall"),
            // The folder the package's media is found under.
            Path.GetDirectoryName(msi)! + "\\",
            PolPaths.Hive(region),
            product.InstallValue,
            product.SettingsKey(region));
        return (props, uninstall);
    }

    /// <summary>
    /// Finds the two packages inside an already-unpacked installer.
    /// </summary>
    public static (string ViewerMsi, string GameMsi) FindPackages(string unpackedDir)
        => (Package(unpackedDir, GameProduct.Viewer), Package(unpackedDir, GameProduct.Game));

    static string Package(string root, GameProduct product)
    {
        if (!File.Exists(product.PackageIn(root)))
            throw Shown.Mark(new FileNotFoundException(product.NoPackageText));
        return product.PackageIn(root);
    }

    internal static async Task<int> RunAsync(string exe, string args, CancellationToken ct,
        Action? stopping = null)
    {
        ct.ThrowIfCancellationRequested();
        // CreateNoWindow only takes effect with UseShellExecute off.
        var psi = new System.Diagnostics.ProcessStartInfo(exe, args) { UseShellExecute = false, CreateNoWindow = true };
        using var p = System.Diagnostics.Process.Start(psi)
            ?? throw Shown.Mark(new InvalidOperationException($"Windows couldn't start {Path.GetFileName(exe)}."));

        // The process isn't killed on cancel; the caller is told it'll stop once the
        // process has finished, and this waits for that.
        using (ct.Register(() => stopping?.Invoke()))
            await p.WaitForExitAsync(CancellationToken.None);
        // A cancel that arrived while waiting still ends the install here. It only ends once the
        // process has exited, so the caller never moves on while that process still runs.
        ct.ThrowIfCancellationRequested();
        return p.ExitCode;
    }

    // ── Locate existing install ──────────────────────────────────────────────

    /// <summary>
    /// Registers an existing install, so the installed game can be detected later
    /// without reinstalling. Both the viewer's and the game's folders are recorded
    /// where they're found. Returns null on success, otherwise a message to show.
    /// </summary>
    public static string? LocateExisting(string folder, PolRegion region, Action<Exception>? failed = null)
    {
        try
        {
            var game = FindGameFolder(folder, GameProduct.Game.KeyFile);
            var viewer = FindGameFolder(folder, GameProduct.Viewer.KeyFile);
            if (game is null && viewer is null)
                return $"Couldn't find {GameProduct.Game.Name} in that folder.";

            // The region found from the viewer's folder overrides the one passed in, so the values
            // are written under the hive that matches the install.
            if (viewer is not null && PolEnv.Region(viewer) is { } found)
                region = found;

            // The 32-bit registry view is opened explicitly, so the values land in the same place
            // whatever the bitness of this process.
            using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
            using var key = hklm.CreateSubKey(PolPaths.Hive(region) + "\\InstallFolder", true)
                ?? throw Shown.Mark(new InvalidOperationException(NeedsAdmin));
            if (viewer is not null)
                key.SetValue(GameProduct.Viewer.InstallValue, viewer.TrimEnd('\\') + "\\", RegistryValueKind.String);
            if (game is not null)
                key.SetValue(GameProduct.Game.InstallValue, game.TrimEnd('\\') + "\\", RegistryValueKind.String);
            return null;
        }
        catch (UnauthorizedAccessException)
        {
            return NeedsAdmin;
        }
        catch (Exception ex)
        {
            failed?.Invoke(ex);
            // Only exceptions passed through Shown.Mark have their own message shown. Anything
            // else gets the generic text.
            return Shown.Is(ex) ? ex.Message : "Provenance couldn't save where the game is installed.";
        }
    }

    /// <summary>
    /// Looks for the marker file in the folder, then in its subfolders, then one
    /// level further down.
    /// </summary>
    static string? FindGameFolder(string start, string marker)
    {
        if (!Directory.Exists(start)) return null;
        if (File.Exists(Path.Combine(start, marker))) return start;

        foreach (var d in Directory.EnumerateDirectories(start))
            if (File.Exists(Path.Combine(d, marker))) return d;

        // Subfolders that can't be listed are skipped by SafeDirs instead of ending the search.
        // The first match in enumeration order wins.
        return Directory.EnumerateDirectories(start)
                   .SelectMany(d => SafeDirs(d))
                   .FirstOrDefault(e => File.Exists(Path.Combine(e, marker)));
    }

    static IEnumerable<string> SafeDirs(string d)
    {
        try { return Directory.EnumerateDirectories(d); }
        catch { return []; }
    }

    /// <remarks>
    /// The size and MD5 every downloaded part is checked against before it's accepted.
    /// </remarks>
    static readonly (long Size, string Md5)[] UsParts =
    [
        (1_610_626_088, "b6bf91904599777f3ff3cfe63c0419e2"),
        (1_610_612_736, "3dc3a25d20b86de299bd003917ede236"),
        (1_610_612_736, "b8ae47380a27f7bd07294e8ea720ade7"),
        (1_610_612_736, "64407328b60bd4e178d137cb7a74caeb"),
        (1_291_746_416, "7105cd7b7886a0d7e3e1f82f65e0dc0d"),
    ];

    /// <summary>
    /// Same layout as the US table: position 0 becomes part1.exe and the rest partN.rar, so the
    /// order must follow the part numbers. Each middle part is 1,610,612,736 bytes (1536 MiB). The
    /// first is 13,352 bytes larger.
    /// </summary>
    static readonly (long Size, string Md5)[] EuParts =
    [
        (1_610_626_088, "6282afbbb044ba53e464f20fab116dd4"),
        (1_610_612_736, "cb28e6454f2c0d93ce5ab2575a746296"),
        (1_610_612_736, "ababf092c2e69e8e6476c1931deed2bb"),
        (1_610_612_736, "813f4505945070ce73d8236b1e7cd481"),
        (1_292_087_528, "3e42c7b22f3238d26b1b2a57d23a6440"),
    ];

    static readonly (long Size, string Md5)[] JpParts =
    [
        (1_610_626_088, "942e20aef1d5991d6f559ee9730b8c32"),
        (1_610_612_736, "5849085e3e858960b0a75358043a3ee5"),
        (1_610_612_736, "6d5f5ec323e1b445ccaa1ea1b34028c5"),
        (1_610_612_736, "b5ad0163b42b5f0d868ef2c9570ff6e5"),
        (1_339_572_151, "62932811d80080e7cd72a830c0ce7c99"),
    ];
}

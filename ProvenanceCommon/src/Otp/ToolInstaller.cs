using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Win32.SafeHandles;
using Provenance.Common.IO;
using Provenance.Common.Security;
using Serilog;

namespace Provenance.Common.Otp;

// Fetches 1Password's and Bitwarden's command-line tools for account sites. Nothing is installed unless its signature checks out
// and its version is no older than the floor. Each downloads into the folder that already has tools in it, under a staging name
// unique to the attempt.
public static class ToolInstaller
{
    // Their release zips are a few megabytes; a few hundred megabytes is somebody else's file, so stop before writing more of one.
    internal static long MaxZip = 200L * 1024 * 1024;
    /// <summary>
    /// Checked twice, against the size the archive states and again while copying, because the
    /// stated size needn't match what comes out.
    /// </summary>
    internal static long MaxExe = 500L * 1024 * 1024;

    // They send bytes in between; a connection that goes this long without one is gone, not slow.
    internal static TimeSpan StallLimit = TimeSpan.FromSeconds(30);

    private const string OnePasswordVersionUrl = "https://app-updates.agilebits.com/check/1/0/CLI2/en/2.0.0/N";
    /// <summary>
    /// Fetched without following redirects; only its Location header is used, and it has to match
    /// BitwardenZip.
    /// </summary>
    private const string BitwardenDownloadUrl = "https://vault.bitwarden.com/download/?app=cli&platform=windows";

    // Only a release zip on Bitwarden's own GitHub releases, whose version matches the one in its name.
    private static readonly Regex BitwardenZip = new(
        @"^https://github\.com/bitwarden/clients/releases/download/cli-v([0-9]{1,6}\.[0-9]{1,6}\.[0-9]{1,6})/bw-(?:[a-z0-9]{1,16}-)?windows-\1\.zip$");

    /// <summary>
    /// Two clients because redirect following is set per handler: Bitwarden's link must not be
    /// followed, the downloads must.
    /// </summary>
    private static HttpMessageHandler? _handlerForTest;
    private static HttpClient? _http;
    private static HttpClient? _httpNoRedirect;

    // Tests point these at canned answers instead of the network. Clears both clients, so one test's preferences can't leak
    // into the next test's automatic redirects.
    internal static void SetHttpForTest(HttpMessageHandler handler)
    {
        _handlerForTest = handler;
        _httpNoRedirect = null;
        _http = null;
    }

    // Whether this Windows has a build of the tool. 1Password: amd64 on x64, its 386 build on x86 and Arm64.
    // Bitwarden: x64, and Arm64 only from Windows 11 (build 22000) on.
    internal static bool Supported(string tool) => tool switch
    {
        "op" => OnePasswordArch() != null,
        "bw" => RuntimeInformation.OSArchitecture == Architecture.X64
            || (RuntimeInformation.OSArchitecture == Architecture.Arm64 && Environment.OSVersion.Version.Build >= 22000),
        _ => false,
    };

    /// <summary>
    /// Null means 1Password has no build for this machine; Supported and LatestAsync both rely on
    /// that.
    /// </summary>
    private static string? OnePasswordArch() => RuntimeInformation.OSArchitecture switch
    {
        Architecture.X64 => "amd64",
        Architecture.X86 or Architecture.Arm64 => "386",
        _ => null,
    };

    /// <summary>
    /// Returns a result for every failure; only the caller's own cancellation comes out as an
    /// exception.
    /// </summary>
    public static async Task<ToolInstall> InstallAsync(string tool, IProgress<double>? progress, CancellationToken ct)
    {
        if (!Supported(tool))
        {
            // No build of this tool fits the machine, so there is nothing to fetch.
            Log.Information("{Name}'s command-line tool isn't made for this Windows ({Arch})",
                ToolFacts.Name(tool), RuntimeInformation.OSArchitecture);
            return ToolInstall.NotSupported;
        }

        // The lock can take up to ten minutes to get, so it waits on a worker thread. It is held
        // through the check, download and swap.
        try
        {
            using IDisposable? held = await Task.Run(() => AdminLock.TryAcquire(ToolFacts.LockName(tool), TimeSpan.FromMinutes(10), ct), ct);
            if (held == null)
            {
                return ToolInstall.DownloadFailed;  // another process is fetching this one; the next open finds it unlocked
            }

            string own = Path.Combine(ToolFinder.Dir, tool + ".exe");
            // Checked again under the lock, so two processes that both found it missing don't both
            // download it.
            if (await Task.Run(() =>
            {
                using SafeFileHandle? held = File.Exists(own) ? ToolSignature.Open(own) : null;
                return held != null && ToolFinder.CheckToRun(held, own, tool) == Verdict.Genuine;
            }, ct))
            {
                return ToolInstall.Installed;  // another process fetched it while we waited for the lock
            }

            (string version, string url) = await LatestAsync(tool, ct);
            return await FetchAndSwapAsync(tool, version, url, progress, ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // A stall timeout or HttpClient's own timeout also throws OperationCanceledException,
            // but with ct untouched that falls through to DownloadFailed.
            throw;
        }
        catch (Exception e)
        {
            Log.Warning(e, "Downloading {Name}'s command-line tool failed", ToolFacts.Name(tool));
            return ToolInstall.DownloadFailed;
        }
    }

    // Once a day, for tools already here (anything Find fetches goes through InstallAsync).
    public static void UpdateInBackground(string tool) => Task.Run(async () =>
    {
        // Fire-and-forget with no token: nothing waits on it, so every failure ends in the log
        // here.
        try { await UpdateIfDueAsync(tool, CancellationToken.None); }
        catch (Exception e) { Log.Warning(e, "Checking for a newer {Name} command-line tool failed", ToolFacts.Name(tool)); }
    });

    internal static async Task UpdateIfDueAsync(string tool, CancellationToken ct)
    {
        string dir = ToolFinder.Dir;
        if (!File.Exists(Path.Combine(dir, tool + ".exe")))
        {
            return;  // nothing to keep current; InstallAsync is what puts one here
        }

        // A cheap look without the lock; most days this is where it stops. It is asked again under
        // the lock.
        if (!ToolNote.IsDue(ToolNote.Read(dir, tool)))
        {
            return;
        }

        using IDisposable? held = AdminLock.TryAcquire(ToolFacts.LockName(tool), TimeSpan.Zero, ct);
        // Zero wait: an update that finds the lock taken gives up rather than queue behind an
        // install.
        if (held == null)
        {
            return;  // an install is running; they might be installing the newest one right now
        }

        ToolNote? state = ToolNote.Read(dir, tool);
        if (!ToolNote.IsDue(state))
        {
            return;  // another process did exactly this while we waited for the lock
        }

        // Stamped first, so a release nobody can sign, an older-than-what-we-have one, or a network failure isn't asked about
        // again until tomorrow.
        ToolNote.Write(dir, tool, new ToolNote(state?.Version ?? "", DateTime.UtcNow));

        (string version, string url) = await LatestAsync(tool, ct);
        // Either version failing to parse means a download; the floor in FetchAndSwapAsync still
        // keeps older releases out. Noted 2.30.0 with latest 2.30.0 stops here.
        if (System.Version.TryParse(state?.Version, out System.Version? current)
            && System.Version.TryParse(version, out System.Version? latest) && latest <= current)
        {
            return;
        }

        ToolInstall result = await FetchAndSwapAsync(tool, version, url, null, ct);
        Log.Information("{Name} command-line tool update to {Version}: {Result}", ToolFacts.Name(tool), version, result);
    }

    /// <summary>
    /// Built on first use, so a test handler set beforehand is the one used.
    /// </summary>
    private static HttpClient Http => _http ??= Client(true);
    private static HttpClient HttpNoRedirect => _httpNoRedirect ??= Client(false);

    private static HttpClient Client(bool follow)
    {
        HttpMessageHandler? handler = _handlerForTest;
        HttpClient http = handler == null
            ? new HttpClient(new SocketsHttpHandler { AllowAutoRedirect = follow })
            : new HttpClient(handler, false);  // left in the test's own care
        // With ResponseHeadersRead this limit only covers getting the headers; reading the body is
        // guarded by StallLimit instead.
        http.Timeout = TimeSpan.FromSeconds(60);
        HttpAgent.Set(http);
        return http;
    }

    // The newest release and the file for this machine, both taken from the tool's own maker.
    private static async Task<(string version, string url)> LatestAsync(string tool, CancellationToken ct)
    {
        if (tool == "op")
        {
            // Supported has already been checked, so this throw only guards the contract.
            string arch = OnePasswordArch() ?? throw new PlatformNotSupportedException();
            using JsonDocument doc = JsonDocument.Parse(await Http.GetStringAsync(OnePasswordVersionUrl, ct));
            string latest = doc.RootElement.GetProperty("version").GetString() ?? "";
            if (ToolFinder.ParseVersion(latest) == null)
            {
                // A page that isn't its answer; the version goes into the download address, so it has to be one.
                throw new InvalidDataException("1Password's version check didn't give a version.");
            }
            // Version 2.30.0 on x64 gives .../pkg/v2.30.0/op_windows_amd64_v2.30.0.zip.
            return (latest, $"https://cache.agilebits.com/dist/1P/op2/pkg/v{latest}/op_windows_{arch}_v{latest}.zip");
        }

        using HttpResponseMessage hop = await HttpNoRedirect.GetAsync(BitwardenDownloadUrl, HttpCompletionOption.ResponseHeadersRead, ct);
        Uri? to = hop.Headers.Location;
        // A missing or relative Location becomes "", which never matches.
        string url = to != null && to.IsAbsoluteUri ? to.AbsoluteUri : "";
        Match zip = BitwardenZip.Match(url);
        if (!zip.Success)
        {
            // Whatever the download host answers instead is somebody else's file. Better to install nothing than the wrong one.
            throw new InvalidDataException($"Bitwarden's download link answered {(int)hop.StatusCode} with no release zip.");
        }
        // A link ending cli-v2024.9.0/bw-windows-2024.9.0.zip gives "2024.9.0"; the backreference
        // makes both versions agree.
        return (zip.Groups[1].Value, url);
    }

    // A unique name for this attempt, so it can never be mistaken for another caller's staging file, and an error that
    // discards only the staging file rather than the tool the user already has. Nothing leaves a download partway behind.
    private static async Task<ToolInstall> FetchAndSwapAsync(string tool, string version, string url, IProgress<double>? progress, CancellationToken ct)
    {
        string dir = ToolFinder.Dir;
        // Before this attempt's files exist, so the sweep can't delete them.
        Sweep(dir, tool);
        string tag = ShortId.New(8);
        string zip = Path.Combine(dir, tool + "-new-" + tag + ".zip");
        string exe = Path.Combine(dir, tool + "-new-" + tag + ".exe");
        try
        {
            await DownloadAsync(url, zip, progress, ct);

            // The version is read while the checked file is held open.
            await Task.Run(() => ExtractExe(zip, tool + ".exe", exe), ct);
            (Verdict verdict, Version? got) = await Task.Run(() =>
            {
                using SafeFileHandle? held = ToolSignature.Open(exe);
                if (held == null)
                {
                    return (Verdict.CantCheck, (Version?)null);
                }
                Verdict verdict = ToolSignature.Check(held, exe, tool, online: true);
                return (verdict, verdict == Verdict.Genuine ? ToolFinder.VersionOf(exe) : null);
            }, ct);

            if (verdict != Verdict.Genuine)
            {
                Log.Warning("The {Name} command-line tool {Version} from {Url} didn't pass the signature check ({Verdict}), so it's deleted",
                    ToolFacts.Name(tool), version, url, verdict);
                // Only NotGenuine is reported as a failed check; every other non-genuine verdict
                // means it couldn't be checked.
                return verdict == Verdict.NotGenuine ? ToolInstall.CheckFailed : ToolInstall.CantCheck;
            }

            // The one we have, or, with none here, the oldest this tool may go down to: bumping the floor up to what we have,
            // never down below it.
            Version floor = File.Exists(Path.Combine(dir, tool + ".exe"))
                ? ToolNote.NotedVersion(dir, tool) is { } noted && noted > ToolFacts.Oldest(tool) ? noted : ToolFacts.Oldest(tool)
                : ToolFacts.Oldest(tool);
            // If the note says 2.30.0 and the tool's oldest allowed version is lower, a 2.29.1
            // download is TooOld.
            if (got == null || got < floor)
            {
                Log.Warning("The {Name} command-line tool from {Url} says it's version {Got}, and nothing below {Floor} goes in, so it's deleted",
                    ToolFacts.Name(tool), url, got, floor);
                return got == null ? ToolInstall.CantCheck : ToolInstall.TooOld;
            }

            Swap(dir, tool, exe);
            // Stamped with the version read from the file itself, not the one the vendor
            // advertised.
            ToolNote.Write(dir, tool, new ToolNote(got.ToString(), DateTime.UtcNow));
            Log.Information("Installed the {Name} command-line tool {Version}", ToolFacts.Name(tool), got);
            return ToolInstall.Installed;
        }
        finally
        {
            // After a successful Swap the staging exe has already been moved, so only the zip
            // remains to delete.
            ToolFinder.TryDelete(zip);
            ToolFinder.TryDelete(exe);
        }
    }

    private static async Task DownloadAsync(string url, string to, IProgress<double>? progress, CancellationToken ct)
    {
        using HttpResponseMessage response = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();

        long? total = response.Content.Headers.ContentLength;
        // With no Content-Length this comparison is false; the running count below still caps the
        // size.
        if (total > MaxZip)
        {
            throw new InvalidDataException($"The download is {total} bytes, more than a command-line tool should be.");
        }

        await using Stream source = await response.Content.ReadAsStreamAsync(ct);
        // CreateNew fails rather than overwrite a file that already has this name.
        await using FileStream sink = new(to, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, FileOptions.Asynchronous);
        using CancellationTokenSource stall = CancellationTokenSource.CreateLinkedTokenSource(ct);
        byte[] buf = new byte[81920];
        long got = 0;
        while (true)
        {
            // Reset before every read, so the limit is per read, not for the whole download.
            stall.CancelAfter(StallLimit);
            int n = await source.ReadAsync(buf, stall.Token);
            if (n == 0)
            {
                break;
            }
            got += n;
            if (got > MaxZip)
            {
                throw new InvalidDataException("The download is bigger than a command-line tool should be.");
            }
            await sink.WriteAsync(buf.AsMemory(0, n), ct);
            // False when the length is unknown or zero, so no progress is reported then. 3,000,000
            // of 6,000,000 reports 0.5; Min keeps an overlong body at 1.
            if (total > 0)
            {
                progress?.Report(Math.Min(1, (double)got / total.Value));
            }
        }
    }

    // The one file from the tool's own archive, by its exact name at the archive's root, not a search.
    private static void ExtractExe(string zip, string name, string to)
    {
        using ZipArchive archive = ZipFile.OpenRead(zip);
        // FullName must match exactly, so the same name in a subfolder doesn't count; two entries
        // with the name throw, ending as DownloadFailed.
        ZipArchiveEntry? entry = archive.Entries.SingleOrDefault(e => e.FullName == name);
        if (entry == null)
        {
            throw new InvalidDataException("The download has no " + name + " in it.");
        }
        if (entry.Length > MaxExe)
        {
            // Before the space is spent on it.
            throw new InvalidDataException(name + " in the download is bigger than it should be.");
        }
        using Stream src = entry.Open();
        using FileStream dst = new(to, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        byte[] buf = new byte[81920];
        long got = 0;
        // Counted while copying because entry.Length is only what the archive claims.
        for (int n; (n = src.Read(buf)) > 0;)
        {
            got += n;
            if (got > MaxExe)
            {
                throw new InvalidDataException(name + " in the download is bigger than it should be.");
            }
            dst.Write(buf, 0, n);
        }
    }

    // What Find opens by name goes where the old one was; sweeps recover what a crash here left behind.
    private static void Swap(string dir, string tool, string fresh)
    {
        string final = Path.Combine(dir, tool + ".exe");
        try
        {
            // Fails while the current exe is in use.
            File.Move(fresh, final, true);
        }
        catch (Exception e) when ((e is IOException or UnauthorizedAccessException) && File.Exists(final))
        {
            // Locked, not absent: set the old one aside first.
            File.Move(final, Path.Combine(dir, tool + "-old-" + ShortId.New(8) + ".exe"));
            // Windows lets a running exe be renamed but not replaced. The set-aside copy stays
            // until the next install's Sweep.
            File.Move(fresh, final);
        }
    }

    // Everything a crashed install left behind: staging files and files set aside. Find won't open a file with either name,
    // but anything that reads the folder for tools would.
    private static void Sweep(string dir, string tool)
    {
        // Both patterns are tied to this tool, so another tool's staging files are left alone.
        foreach (string pattern in new[] { tool + "-new-*", tool + "-old-*" })
        {
            foreach (string f in Directory.EnumerateFiles(dir, pattern))
            {
                ToolFinder.TryDelete(f);
            }
        }
    }
}

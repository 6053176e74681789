using Provenance.Common.Mirror;
using Provenance.Common.PolFormat;
using Serilog;

namespace Provenance.Common.Patcher;

/// <summary>The signed list of viewer builds the mirror publishes, kept on disk between runs and added to the builds this program knows.</summary>
internal static class SignedBuilds
{
    private static readonly object Gate = new();
    private static MirrorBuilds? _held;
    private static bool _loaded;
    /// <summary>
    /// 0 or 1, swapped with Interlocked, so one process asks the mirror at most once until a Reset
    /// or a caller cancellation.
    /// </summary>
    private static int _asked;

    /// <summary>Overridable so a test keeps the held copy and its configuration to itself instead of writing the user's folder.</summary>
    private static string? _path = AppPaths.UserData is { } d ? Path.Combine(d, "viewer-builds") : null;
    private static IReadOnlyDictionary<string, System.Security.Cryptography.ECDsa>? _trusted;
    private static DateTimeOffset _floor = MirrorFloor.Published;

    /// <summary>Overridable so a test need not reach the mirror.</summary>
    internal static Func<CancellationToken, Task> Fetch = ct => RefreshAsync(MirrorClient.Shared, ct);

    /// <summary>The held list, signature verified against the build's own keys and checked against the floor, or none.</summary>
    public static IReadOnlyList<MirrorBuild> Entries()
    {
        // Load and the read of _held both happen under Gate, so Offer cannot swap the list halfway
        // through.
        lock (Gate) { Load(); return _held?.Builds ?? []; }
    }

    /// <summary>The builds this program knows plus the signed entries.</summary>
    internal static ViewerBuild.Builds Accepted()
        => ViewerBuild.Known with { Signed = Entries() };

    public static ViewerBuild.State Check(string viewerDir)
        => ViewerBuild.Check(viewerDir, ViewerBuild.RegionOf(viewerDir), Accepted());

    /// <summary>
    /// Asks the mirror for its list once when the folder holds a build that is not recognised yet.
    /// </summary>
    public static void FetchIfUnknown(string viewerDir, CancellationToken ct)
    {
        try
        {
            // The build is checked before the flag is claimed, so a recognised build never uses up
            // the one request.
            if (Check(viewerDir) != ViewerBuild.State.Unknown
                || Interlocked.Exchange(ref _asked, 1) == 1) return;
            // Blocks the caller until the fetch finishes.
            Fetch(ct).GetAwaiter().GetResult();
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { Interlocked.Exchange(ref _asked, 0); }
        catch (Exception ex) { Log.Information("Viewer build list: {Reason}", ex.Message); }
    }

    public static IDisposable Hold(string viewerDir, out string? problem)
        => ViewerBuild.Hold(viewerDir, ViewerBuild.RegionOf(viewerDir), Accepted(), out problem);

    /// <summary>Asks the mirror for its list and keeps and writes it if its own signatures check out and it is the latest.</summary>
    public static async Task RefreshAsync(MirrorClient client, CancellationToken ct)
    {
        // An explicit refresh also counts as the one request, so FetchIfUnknown does not ask
        // again.
        Interlocked.Exchange(ref _asked, 1);
        try { if (await client.GetBuildsAsync(ct) is { } got) Offer(got.Item1, got.Item2); }
        // A cancellation by the caller is passed on; a network failure or a timeout is only logged.
        catch (Exception ex) when (ex is HttpRequestException || ex is OperationCanceledException && !ct.IsCancellationRequested)
        {
            Log.Information("Viewer build list: {Reason}", ex.Message);
        }
    }

    /// <summary>Keeps <paramref name="list"/> if it is the latest the floor allows and no older than what is held; writes <paramref name="blob"/> only then, so the file is always a list this build verified.</summary>
    internal static bool Offer(MirrorBuilds list, byte[] blob)
    {
        lock (Gate)
        {
            Load();
            // The list must be strictly newer than the held one, so a list with the same or an
            // older date never replaces it.
            if (list.Published < _floor || _held is not null && list.Published <= _held.Published) return false;
            _held = list;
            // Written inside the lock, after acceptance, so the file on disk and _held change
            // together.
            Save(blob);
            return true;
        }
    }

    /// <summary>Forgets everything and points at a new hold and floor - the keys fall back to the build's own when none are given.</summary>
    internal static void Reset(string? path, IReadOnlyDictionary<string, System.Security.Cryptography.ECDsa>? trusted,
        DateTimeOffset? floor = null)
    {
        lock (Gate)
        {
            _path = path;
            _trusted = trusted;
            _held = null;
            _loaded = false;
            _asked = 0;
            _floor = floor ?? MirrorFloor.Published;
        }
    }

    private static void Load()
    {
        if (_loaded) return;
        // Set before reading, so a missing, rejected or unreadable file is not tried again until
        // Reset.
        _loaded = true;
        try
        {
            // Files over 16 MiB are ignored rather than read whole.
            if (_path is not null && File.Exists(_path) && new FileInfo(_path).Length <= 16L * 1024 * 1024)
            {
                var list = MirrorBuilds.FromSigned(File.ReadAllBytes(_path), _trusted ?? MirrorKeys.Trusted);
                // A held copy older than the floor is dropped, just like an offered one.
                _held = list is not null && list.Published >= _floor ? list : null;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    private static void Save(byte[] blob)
    {
        if (_path is null) return;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            IO.AtomicFile.Write(_path, blob);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}

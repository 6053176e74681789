using System.Net;
using System.Text.Json;
using Provenance.Common;
using Provenance.Common.IO;
using Provenance.Common.Mirror;
using Serilog;
using Velopack;
using Velopack.Logging;
using Velopack.Sources;

namespace Provenance.Wpf.Services;

/// <summary>
/// Which channel this copy of Provenance follows: <c>stable</c>, or on a prerelease copy both
/// <c>stable</c> and <c>beta</c>. When the update server gives no answer, the newest release on
/// GitHub that this copy may read is used instead. Every package is checked against its signed
/// statement before it's kept.
/// </summary>
internal sealed class ChannelSource : SimpleWebSource
{
    private readonly TimeSpan _firstWait;
    private const double StatementMinutes = 0.5;

    /// <summary>
    /// The statements fetched for each package, keyed by its file name, so a recheck can reuse
    /// them without fetching them a second time.
    /// </summary>
    private readonly Dictionary<string, byte[]> _statements;

    /// <summary>
    /// Where the walk over GitHub's releases found a release, and which channels it offers there.
    /// Set once the update server gave no answer.
    /// </summary>
    private (Uri At, string[] Channels)? _second;

    /// <summary>Told the versions read off GitHub when the update server gave no answer.</summary>
    private readonly Action<IReadOnlyList<SemanticVersion>>? _feedRead;

    /// <summary>The version this copy says it is.</summary>
    private SemanticVersion? _installed;

    /// <summary>The keys <see cref="Refuse"/> checks signatures against.</summary>
    private readonly IReadOnlyDictionary<string, System.Security.Cryptography.ECDsa> _trusted;

    public const string Stable = "stable";
    public const string Beta = "beta";

    /// <summary>The newest releases on the repository.</summary>
    public const string Releases = "https://api.github.com/repos/Welvavel/Provenance/releases?per_page=10";
    public const string ReleaseFiles = "https://github.com/Welvavel/Provenance/releases/download/";

    /// <param name="installed">What this copy says it is; a prerelease also follows the beta channel.</param>
    /// <param name="feedRead">
    /// Informed where the update server gave no answer and the feed was read off GitHub instead.
    /// </param>
    public ChannelSource(string url, SemanticVersion? installed, IFileDownloader? downloader = null,
        IReadOnlyDictionary<string, System.Security.Cryptography.ECDsa>? trusted = null,
        Action<IReadOnlyList<SemanticVersion>>? feedRead = null, TimeSpan? firstWait = null)
        : base(url, downloader)
    {
        _installed = installed;
        _feedRead = feedRead;
        _firstWait = firstWait ?? TimeSpan.FromSeconds(10);
        _trusted = trusted ?? MirrorKeys.Trusted;
        _statements = new Dictionary<string, byte[]>(StringComparer.Ordinal);
    }

    /// <inheritdoc />
    public override Uri BaseUri => _second is { At: { } where } ? where : base.BaseUri;

    /// <summary>
    /// Reads the feeds of the channels this copy follows. When the update server doesn't answer
    /// in time, finds a release among the ones on GitHub and reads the feeds from there instead.
    /// Only full packages are offered.
    /// </summary>
    public override async Task<VelopackAssetFeed> GetReleaseFeed(IVelopackLogger logger, string appId,
        string channel, Guid? stagingId = null, VelopackAsset? latestLocalRelease = null)
    {
        VelopackAsset[] assets;
        try
        {
            // Only this first read is held to the first wait. The retry from GitHub below has no
            // limit of its own.
            assets = await InTime(Feeds(logger, appId, stagingId, latestLocalRelease));
        }
        catch (Exception e) when (NoAnswer(e))
        {
            // This is set before Feeds runs again, so Feeds reads the channels found on GitHub and
            // BaseUri now points at that release. Nothing in this class clears it, so later reads
            // on this instance go to GitHub as well.
            _second = await SecondAsync(e);
            assets = await Feeds(logger, appId, stagingId, latestLocalRelease);
            // Only full packages' versions are reported, the same assets the returned feed keeps.
            _feedRead?.Invoke(assets.Where(a => a.Type == VelopackAssetType.Full).Select(a => a.Version).ToArray());
        }
        return new VelopackAssetFeed { Assets = assets.Where(a => a.Type == VelopackAssetType.Full).ToArray() };
    }

    /// <summary>
    /// Every asset of the channels to read: the ones found on GitHub once the walk has run,
    /// otherwise stable, and on a prerelease copy beta as well.
    /// </summary>
    private async Task<VelopackAsset[]> Feeds(IVelopackLogger logger, string appId, Guid? stagingId,
        VelopackAsset? latest)
    {
        // A prerelease copy reads stable through StableOrNothing, so a missing stable feed leaves
        // beta readable. Any other failed feed makes WhenAll throw.
        Task<VelopackAssetFeed>[] feeds = _second is { } second
            ? second.Channels.Select(c => base.GetReleaseFeed(logger, appId, c, stagingId, latest)).ToArray()
            : _installed?.IsPrerelease != true
            ? [base.GetReleaseFeed(logger, appId, Stable, stagingId, latest)]
            : [StableOrNothing(logger, appId, stagingId, latest), base.GetReleaseFeed(logger, appId, Beta, stagingId, latest)];
        return [.. (await Task.WhenAll(feeds)).SelectMany(f => f.Assets)];
    }

    /// <summary>
    /// Whether a failed read of the update server means it gave no answer — a timeout, a
    /// cancellation or a transport error — rather than that it answered with an HTTP status.
    /// </summary>
    private static bool NoAnswer(Exception e) =>
        e is TimeoutException or TaskCanceledException or HttpRequestException { StatusCode: null };

    /// <summary>
    /// Finds the newest release on GitHub this copy may read, and the channels it offers there.
    /// Rethrows <paramref name="first"/> when there's none.
    /// </summary>
    private async Task<(Uri At, string[] Channels)> SecondAsync(Exception first)
    {
        Log.Information("The update server gave no answer ({Reason}), looking at the releases on GitHub", first.Message);
        var betas = _installed?.IsPrerelease == true;
        var releases = await Downloader.DownloadString(Releases, null, 0.5);
        try
        {
            using var all = JsonDocument.Parse(releases);
            foreach (var entry in all.RootElement.EnumerateArray())
            {
                // A draft is never read, and a prerelease only by a copy that is one itself.
                if (entry.GetProperty("draft").GetBoolean() || entry.GetProperty("prerelease").GetBoolean() && !betas)
                    continue;
                var files = entry.GetProperty("assets").EnumerateArray()
                    .Select(a => a.GetProperty("name").GetString()).ToHashSet();
                // A channel is offered where the release carries its manifest; beta only to a
                // prerelease copy.
                var offered = new[] { Stable, Beta }.Where(c => (c == Stable || betas) && files.Contains($"releases.{c}.json")).ToArray();
                // A release without a manifest this copy may read is passed over for the next one
                // in the list, so the first match in list order wins.
                if (offered.Length == 0) continue;
                // A release with a missing or empty tag is passed over as well.
                if (entry.GetProperty("tag_name").GetString() is { Length: > 0 } tag)
                {
                    Log.Information("Reading release {Tag} on GitHub", tag);
                    // The trailing slash matters: without it, resolving a file name against this
                    // Uri would replace the tag segment instead of going under it.
                    return (new Uri(ReleaseFiles + Uri.EscapeDataString(tag) + "/"), offered);
                }
            }
        }
        catch (Exception e) when (e is JsonException or InvalidOperationException or KeyNotFoundException)
        {
            Log.Warning("GitHub's list of releases didn't read: {Reason}", e.Message);
        }
        Log.Warning("No release on GitHub for this copy to read");
        throw first;
    }

    /// <summary>
    /// Waits for <paramref name="work"/> up to the first wait, then gives up on it with a
    /// <see cref="TimeoutException"/>.
    /// </summary>
    private async Task<T> InTime<T>(Task<T> work)
    {
        if (await Task.WhenAny(work, Task.Delay(_firstWait)) != work)
        {
            // Observes the abandoned task's fault so it isn't left unobserved after the timeout.
            _ = work.ContinueWith(t => t.Exception, TaskContinuationOptions.OnlyOnFaulted);
            throw new TimeoutException();
        }
        // Rethrows the work's own exception when it finished in time but failed.
        return await work;
    }

    /// <summary>
    /// Used only for a prerelease copy. A 404 becomes an empty feed so the beta feed beside it
    /// still counts.
    /// </summary>
    private async Task<VelopackAssetFeed> StableOrNothing(IVelopackLogger logger, string appId, Guid? stagingId,
        VelopackAsset? latestLocalRelease)
    {
        try
        {
            return await base.GetReleaseFeed(logger, appId, Stable, stagingId, latestLocalRelease);
        }
        catch (HttpRequestException e) when (e.StatusCode == HttpStatusCode.NotFound)
        {
            // No stable release on the server yet — the normal state of a beta box before
            // the first stable build, not worth a warning.
            Log.Information("No stable release on the update server yet");
            return new VelopackAssetFeed();
        }
    }

    /// <summary>
    /// Refuses an asset that isn't a full package, or whose file name isn't the package name for
    /// its version, before anything is fetched by that name.
    /// </summary>
    private static void RefuseOddName(VelopackAsset asset)
    {
        // Runs before any download, so a bad feed entry never gets a file fetched by its name.
        if (asset.Type != VelopackAssetType.Full)
            throw new ReleaseRefusedException($"{asset.FileName} isn't a full package");
        var version = asset.Version?.ToString() ?? "";
        // The name must be the package name for this version under one of the two channels, e.g.
        // either the stable or the beta name for the same version string.
        if (asset.FileName != AppRelease.PackageName(version, Stable)
            && asset.FileName != AppRelease.PackageName(version, Beta))
            throw new ReleaseRefusedException(
                $"the feed names {asset.FileName} for version {version}, which isn't a package name");
    }

    /// <summary>
    /// Fetches the statement that sits beside the package, and keeps it for a later recheck.
    /// </summary>
    private async Task<byte[]> FetchStatementAsync(VelopackAsset asset, CancellationToken ct)
    {
        var name = asset.FileName;
        var statement = AppRelease.StatementName(name);
        // Forcing one trailing slash puts the statement beside the packages under BaseUri, which
        // is the GitHub release folder once the fallback has run.
        var url = new Uri(new(BaseUri.AbsoluteUri.TrimEnd('/') + "/"), Uri.EscapeDataString(statement)).AbsoluteUri;
        byte[] bytes;
        try
        {
            // WaitAsync only stops waiting when ct fires. The download itself isn't given the
            // token.
            bytes = await Downloader.DownloadBytes(url, null, StatementMinutes).WaitAsync(ct);
        }
        catch (HttpRequestException e) when (e.StatusCode == HttpStatusCode.NotFound)
        {
            // A package with no statement is refused, and the caller deletes the download.
            throw new ReleaseRefusedException($"there's no statement for {name} on the update server");
        }
        // A statement far too big to be one is refused.
        if (bytes.Length > 65536)
            throw new ReleaseRefusedException($"{statement} is {bytes.Length} bytes, over the {65536} allowed");
        // Every access to _statements locks on it. A later fetch for the same name replaces the
        // kept bytes.
        lock (_statements)
            _statements[name] = bytes;
        return bytes;
    }

    /// <summary>
    /// Downloads the package, then checks it against its statement, deleting the download when
    /// it's refused.
    /// </summary>
    public override async Task DownloadReleaseEntry(IVelopackLogger logger, VelopackAsset releaseEntry,
        string localFile, Action<int> progress, CancellationToken cancelToken)
    {
        try
        {
            RefuseOddName(releaseEntry);
            await base.DownloadReleaseEntry(logger, releaseEntry, localFile, progress, cancelToken);
            var asset = releaseEntry;
            // The statement is fetched only after the package is on disk, so the check covers the
            // file that was actually written.
            Refuse(asset, await FetchStatementAsync(releaseEntry, cancelToken), localFile);
        }
        catch (ReleaseRefusedException)
        {
            // Only a refusal deletes the file. Cancellation and network errors leave it where it
            // is.
            FileDelete.Try(localFile);
            throw;
        }
    }

    /// <summary>
    /// Checks a package already on disk against its statement — the one kept from the download,
    /// or a freshly fetched one — and deletes the package when it's refused.
    /// </summary>
    /// <exception cref="ReleaseRefusedException">The package was refused.</exception>
    /// <exception cref="OperationCanceledException">
    /// <paramref name="ct"/> fired while the statement was still being fetched.
    /// </exception>
    public async Task RecheckAsync(VelopackAsset asset, string? packagePath, CancellationToken ct)
    {
        try
        {
            RefuseOddName(asset);
            byte[]? statement;
            lock (_statements)
                _statements.TryGetValue(asset.FileName, out statement);
            // A statement kept from the download is reused; one is fetched only when none was
            // kept. A null path checks the statement without a file.
            Refuse(asset, statement ?? await FetchStatementAsync(asset, ct), packagePath);
        }
        catch (ReleaseRefusedException)
        {
            // With no package path there's nothing on disk to delete.
            if (packagePath is not null) FileDelete.Try(packagePath);
            throw;
        }
    }

    /// <summary>
    /// Throws a <see cref="ReleaseRefusedException"/> with the reason <see cref="AppRelease.Check"/>
    /// gives, if it gives one.
    /// </summary>
    /// <param name="packagePath">The package on disk, when there is one to check as well.</param>
    private void Refuse(VelopackAsset asset, byte[] statement, string? packagePath)
    {
        var refusal = AppRelease.Check(statement, _trusted,
            _installed?.IsPrerelease == true, asset.Version.ToString(), asset.FileName,
            asset.Type == VelopackAssetType.Full, packagePath);
        if (refusal is not null)
            throw new ReleaseRefusedException(refusal);
        // Reached only when Check gave no reason, so this line logs accepted packages only.
        Log.Information("Provenance {Version} matches the statement signed with {KeyId}",
            asset.Version, SignedBlob.KeyId(statement));
    }
}

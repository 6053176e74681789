using System.Diagnostics;
using Provenance.Common.Login;
using Provenance.Common.Settings;
using Serilog;

namespace Provenance.Common.Game.Windower;

/// <summary>
/// Starts PlayOnline through Windower. Windower's launch is prepared first, and an update warning
/// already worked out for this start is handed to it again. The process then starts with the launch
/// id in its environment. Once the game's own process is up, the profile's game settings are written
/// again, and the opening movie can be switched off for the start.
/// </summary>
internal sealed class WindowerStart
{
    private readonly Watcher _watcher;
    private readonly WindowerSetup _setup;

    private WindowerGameValues? _play;
    private WindowerBackgroundUpdate? _update;

    // Switches the opening movie back on - set only while it is switched off for this start.
    private Action? _movieBack;

    public WindowerStart(ISettingsService settings, Watcher watcher, WindowerSetup? setup = null)
    {
        _watcher = watcher;
        // Unless a setup is passed in, it is built from the settings service on each start.
        _setup = setup ?? ((polExe, profile, lists, shared) =>
            WindowerLauncher.SetupFor(settings, polExe, profile, lists, shared));
    }

    /// <summary>The start that has gone ahead, if there is one - so a close can stop anything it left running.</summary>
    internal WindowerBackgroundUpdate? Update => Volatile.Read(ref _update);

    /// <summary>Lets go of a start that has finished - the game opened or never did, and either way nothing is waiting on it any more.</summary>
    internal void Forget()
    {
        Volatile.Write(ref _play, null);
        Volatile.Write(ref _update, null);
    }

    /// <summary>
    /// Prepares what Windower will start this time, with the profile's setup and any update warning
    /// already in <paramref name="answers"/>. It then starts PlayOnline through the watcher. Returns the
    /// watched process, or null when preparing failed, was cancelled or the start didn't happen.
    /// </summary>
    internal int? Start(ProcessStartInfo psi, string polExe, string launchId,
        SessionOptions options, IProgress<LaunchProgress>? progress, CancellationToken ct,
        WindowerUpdateAnswers? answers = null)
    {
        WindowerLauncher prepared;
        try
        {
            var setup = _setup(polExe, options.ThirdPartyHookProfile, options.WindowerLists, options.WindowerShared);
            // LeaveOut comes from the session options rather than the setup, so it is applied even
            // when a setup is passed in.
            WindowerLaunchSetup launch = setup with { LeaveOut = options.WindowerLeaveOut };

            // A warning already worked out for this start is handed to Prepare as KnownUpdate, so
            // Prepare is given the earlier answer.
            var known = answers?.Value;
            if (known != null)
            {
                launch = launch with { KnownUpdate = known };
            }

            prepared = WindowerLauncher.Prepare(launch, progress, ct);

            // The shared slot is filled only while it is empty, so the first start's answer is the
            // one a restart reuses.
            if (answers != null && answers.Value == null)
            {
                answers.Value = prepared.UpdateAnswer;
            }

            // This is published before the process starts, so a close can reach the background
            // update even if the start below fails.
            Volatile.Write(ref _update, prepared.Background);
        }
        catch (OperationCanceledException)
        {
            progress?.Report(LaunchProgress.Cancelled(false));
            return null;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Windower wasn't ready to start the game");
            progress?.Report(LaunchProgress.Failed(ErrorText.Of(ex,
                "Provenance couldn't get Windower ready to start the game. Try again in a moment.")));
            return null;
        }

        // The prepared launch is disposed once the watcher returns, whether or not the process
        // started.
        using (prepared)
        {
            Watcher.SetArguments(psi, prepared.Arguments(launchId));
            HookEnvironment.SetLaunchId(psi.Environment, launchId);
            progress?.Report(new LaunchProgress("Starting",
                "Starting PlayOnline with Windower...", 0.02));

            var cid = _watcher.Start(psi, progress, ct,
                WindowerLauncher.WatcherLimit,
                "PlayOnline didn't start with Windower. Try again in a moment.");
            if (cid.HasValue)
            {
                // PlayOnline writes its own copy of its settings when it starts, so the profile's
                // values are kept to be written again once the game's own process is up.
                Volatile.Write(ref _play, prepared.GameValues);
            }

            return cid;
        }
    }

    /// <summary>
    /// Writes the profile's game settings again once the game's own process is up. PlayOnline wrote
    /// its own copy of them when it started. This happens only for a start that kept values to write.
    /// When <paramref name="skipMovie"/> is set, the opening movie is also switched off for this start.
    /// </summary>
    internal void PutValuesBack(bool skipMovie = false)
    {
        var values = Volatile.Read(ref _play);
        // Null when Start never kept values, or after Forget.
        if (values == null)
        {
            return;
        }

        // Only access and I/O failures are logged and swallowed here. Any other exception reaches
        // the caller.
        try
        {
            var written = values.Apply();
            Log.Information("Windower's game settings for {Profile} written again before Play ({Keys})",
                values.Profile.Name.Length > 0 ? values.Profile.Name : "Default (no name)", written.Count);

            // MovieOff returning null leaves _movieBack unset, so there is nothing to switch back
            // on later.
            if (skipMovie && WindowerGameRegistry.MovieOff(values.Region, values.Root) is { } movieBack)
            {
                _movieBack = movieBack;
                Log.Information("The opening movie is switched off for this start, nobody's there to skip it");
            }
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException or IOException)
        {
            Log.Warning(ex, "Could not write Windower's game settings again before Play");
        }
    }

    /// <summary>Switches the opening movie back on, if it was switched off for this start.</summary>
    internal void PutMovieBack()
    {
        try
        {
            // Exchange hands the action out once, so calling this twice, even from two threads,
            // switches the movie back on at most once.
            Interlocked.Exchange(ref _movieBack, null)?.Invoke();
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException or IOException)
        {
            Log.Warning(ex, "Could not switch the opening movie back on");
        }
    }
}

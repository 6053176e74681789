using System.Diagnostics;
using System.Globalization;
using Provenance.Common.Game.ThirdParty;
using Provenance.Common.Hook;
using Provenance.Common.Install;
using Provenance.Common.IO;
using Provenance.Common.Login;
using Provenance.Common.Settings;
using Serilog;

namespace Provenance.Common.Game.Ashita;

/// <summary>
/// Starts PlayOnline through Ashita: the boot configuration's launch copy is written, Ashita-cli.exe is
/// started with it and with the launch's environment, and the pol.exe it starts is found among its
/// children once the hook in it has written the launch's pid file.
/// </summary>
internal static class AshitaLauncher
{
    private const string CliExe = "Ashita-cli.exe";

    private const string NoStartText = "PlayOnline didn't start. Try again in a moment.";

    /// <summary>How often the launch is looked at while pol.exe is awaited.</summary>
    private static readonly TimeSpan Poll = TimeSpan.FromMilliseconds(250);

    /// <summary>
    /// Starts Ashita with <paramref name="profile"/>'s boot configuration (or the one the settings
    /// name) and returns the pid of the pol.exe it started, or null when it didn't start, with the
    /// failure or the cancel reported. <paramref name="hookStarted"/> gets Ashita's own process, which
    /// the session ends with it.
    /// </summary>
    /// <param name="psi">The watcher's start of pol.exe; its environment is the launch's.</param>
    /// <param name="start">Starts Ashita; <see cref="Watcher.StartProcess"/> when null.</param>
    /// <param name="limit">How long pol.exe is awaited; <see cref="Watcher.Limit"/> when null.</param>
    internal static int? StartViaAshita(ISettingsService settings, Watcher watcher, ProcessStartInfo psi, string polExe,
        string? launchId, string? profile, IProgress<LaunchProgress>? progress, CancellationToken ct,
        Action<ProcessStamp> hookStarted, Func<ProcessStartInfo, Process?>? start, TimeSpan? limit,
        IReadOnlyList<string>? leaveOut = null, bool skipMovie = false)
    {
        var target = PlayTarget.For(settings.Current, profile, ThirdPartyHook.Ashita);
        string copy;
        try
        {
            var dir = target.Dir ?? throw Shown.Mark(new DirectoryNotFoundException(
                "Couldn't find Ashita. Set its folder in Settings, under Windower/Ashita."));
            copy = AshitaBootFiles.WriteLaunchCopy(dir, target.Profile.Length > 0 ? target.Profile : null, polExe,
                AshitaBootFiles.LanguageCodeFor(polExe), leaveOut, skipMovie);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Log.Error(ex, "Ashita wasn't ready to start the game");
            progress?.Report(LaunchProgress.Failed(ErrorText.Of(ex,
                "Provenance couldn't get Ashita ready to start the game. Try again in a moment.")));
            return null;
        }
        if (ct.IsCancellationRequested)
        {
            progress?.Report(LaunchProgress.Cancelled(false));
            return null;
        }

        // Ashita-cli.exe reads the launch copy by its name in config\boot, and hands the launch's
        // environment down to the pol.exe it starts.
        var ashita = new ProcessStartInfo(Path.Combine(target.Dir!, CliExe))
        {
            UseShellExecute = false,
            WorkingDirectory = target.Dir!,
        };
        Watcher.SetArguments(ashita, [Path.GetFileName(copy)]);
        HookEnvironment.ApplyContract(ashita.Environment!, psi.Environment!, launchId);
        var pidFile = launchId is null ? null : HookFiles.PidFile(launchId);
        if (pidFile is not null) FileDelete.Try(pidFile);

        progress?.Report(new LaunchProgress("Starting", "Starting PlayOnline with Ashita...", 0.02));
        using var process = (start ?? watcher.StartProcess)(ashita);
        if (process is null || ProcessStamp.Of(process.Id) is not { } root)
        {
            progress?.Report(LaunchProgress.Failed(NoStartText));
            return null;
        }
        hookStarted(root);
        Log.Information("Started Ashita ({Pid}) with {Copy}", root.Pid, Path.GetFileName(copy));

        var pid = AwaitPol(root, pidFile, limit ?? Watcher.Limit, ct);
        if (pidFile is not null) FileDelete.Try(pidFile);
        if (ct.IsCancellationRequested)
        {
            // A pol.exe Ashita already started is asked to stop: its hook reads the stop file.
            if (pid is { } orphan) HookFiles.TryRequestStop(orphan);
            progress?.Report(LaunchProgress.Cancelled(pid.HasValue));
            return null;
        }
        if (pid is null)
        {
            progress?.Report(LaunchProgress.Failed(NoStartText));
            return null;
        }
        Log.Information("Ashita started pol.exe {Pid} with the hook in it", pid);
        return pid;
    }

    /// <summary>
    /// The pol.exe the hook names in the launch's pid file, once it's one of Ashita's children; null
    /// when Ashita and everything it started are gone, the time is up or the start is cancelled.
    /// </summary>
    private static int? AwaitPol(ProcessStamp root, string? pidFile, TimeSpan limit, CancellationToken ct)
    {
        var key = GameProduct.Viewer.KeyFile;
        using var tree = new LaunchTree(root.Pid, root.StartUtc);
        var clock = Stopwatch.StartNew();
        while (!ct.IsCancellationRequested)
        {
            tree.Update();
            if (ReadPid(pidFile) is { } pid
                && (tree.Alive(key).Any(m => m.Pid == pid) || tree.Unreadable(key)))
                return pid;
            if (!tree.AnyAlive && !root.IsRunning())
            {
                Log.Error("Ashita ended without starting pol.exe");
                return null;
            }
            if (clock.Elapsed > limit)
            {
                Log.Error("Ashita didn't start pol.exe within {Seconds:0}s", limit.TotalSeconds);
                return null;
            }
            ct.WaitHandle.WaitOne(Poll);
        }
        return ReadPid(pidFile);
    }

    /// <summary>The pid the hook wrote for this launch, or null while there's none.</summary>
    private static int? ReadPid(string? pidFile)
    {
        try
        {
            return pidFile is not null && File.Exists(pidFile)
                && int.TryParse(File.ReadAllText(pidFile).Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var pid)
                ? pid : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Still being written; the next look reads it.
            return null;
        }
    }
}

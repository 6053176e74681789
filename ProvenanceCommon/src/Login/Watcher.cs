using System.ComponentModel;
using System.Diagnostics;
using System.Text;
using Provenance.Common.Game;
using Provenance.Common.Hook;
using Provenance.Common.Install;
using Provenance.Common.PolFormat;
using Provenance.Common.Settings;
using Serilog;

namespace Provenance.Common.Login;

/// <summary>
/// Starts pol.exe through <c>native\Provenance Watcher.exe</c>, which isn't in this repository. Its command line:
/// <list type="bullet">
/// <item><c>"&lt;pol.exe&gt;" "&lt;pol_hook.dll&gt;"</c> starts pol.exe with the hook in it;
/// <c>--windower "&lt;Windower's Hook.dll&gt;" "&lt;pol.exe&gt;" "&lt;pol_hook.dll&gt;"</c> starts it through Windower.
/// It prints <c>pol.exe running (pid N)</c>, then <c>attached to pol.exe</c> once the hook is in, and exits with 0;
/// any other exit is a failed start. The environment the hook reads (<see cref="HookEnvironment"/>) is its own.</item>
/// <item><c>--watch N "&lt;Provenance.exe&gt;" "&lt;hook folder&gt;"</c> waits for pol.exe N to end, and when the hook
/// left <c>pol_hook.N.dropped</c> starts <c>Provenance.exe --restart N</c> (<see cref="RestartStart"/>).</item>
/// </list>
/// </summary>
public sealed class Watcher
{
    /// <summary>How long the watcher gets to report pol.exe running.</summary>
    public static readonly TimeSpan Limit = TimeSpan.FromSeconds(60);

    public static string ExePath => Path.Combine(HookFiles.NativeDir, HookFiles.WatcherExe);

    /// <summary>The hook the watcher puts into pol.exe.</summary>
    public static string HookDllPath => Path.Combine(HookFiles.NativeDir, HookFiles.HookDll);

    private readonly ISettingsService _settings;

    public Watcher(ISettingsService settings) => _settings = settings;

    /// <summary>The Viewer's folder, its pol.exe and the watcher. pol.exe is null when a file a start needs is missing.</summary>
    public (string ViewerDir, string? PolExe, string LauncherExe) FindFiles()
    {
        var viewerDir = PolPaths.TryGetInstallFolder(_settings.RegionOrDefault, GameProduct.Viewer) ?? "";
        var polExe = viewerDir.Length == 0 ? "" : Path.Combine(viewerDir, GameProduct.Viewer.KeyFile);
        var found = File.Exists(polExe) && File.Exists(ExePath) && File.Exists(HookDllPath);
        if (!found)
            Log.Warning("Missing a file to start PlayOnline: pol.exe {Pol}, the watcher {Watcher}, the hook {Hook}",
                File.Exists(polExe), File.Exists(ExePath), File.Exists(HookDllPath));
        return (viewerDir, found ? polExe : null, ExePath);
    }

    /// <summary>What every start of pol.exe needs first: the screen saver noted for the hook to put back, and
    /// the Large Address Aware setting in pol.exe.</summary>
    public void BeforeStart(string viewerDir, string when)
    {
        ScreenSaver.Note(_settings);
        ApplyLargeAddressAware(viewerDir, when);
    }

    /// <summary>Brings pol.exe's Large Address Aware flag in line with the setting, when nothing holds it.</summary>
    public void ApplyLargeAddressAware(string viewerDir, string when) =>
        LargeAddressAwareSwitch.Apply(_settings, LargeAddressAwareSwitch.For(_settings.DetectedRegion) with { ViewerDir = viewerDir }, when);

    /// <summary>The watcher's start of pol.exe with the hook in it, run from the Viewer's folder.</summary>
    public static ProcessStartInfo LauncherStart(string launcherExe, string polExe)
    {
        var psi = new ProcessStartInfo(launcherExe)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardOutput = true,
            WorkingDirectory = Path.GetDirectoryName(polExe) ?? "",
        };
        SetArguments(psi, [polExe, HookDllPath]);
        return psi;
    }

    /// <summary>Replaces the watcher's arguments, each passed as one argument whatever it holds.</summary>
    public static void SetArguments(ProcessStartInfo psi, IEnumerable<string> args)
    {
        psi.ArgumentList.Clear();
        foreach (var arg in args) psi.ArgumentList.Add(arg);
    }

    /// <summary>Starts the watcher, or null when it couldn't be started.</summary>
    public Process? StartProcess(ProcessStartInfo psi)
    {
        try
        {
            return Process.Start(psi);
        }
        catch (Exception e) when (e is Win32Exception or InvalidOperationException or IOException)
        {
            Log.Error(e, "Couldn't start {Watcher}", psi.FileName);
            return null;
        }
    }

    /// <summary>What the watcher printed, and how it exited.</summary>
    public sealed record Run(int ExitCode, string Out);

    /// <summary>Waits for the watcher to exit, collecting what it prints. Null, with the watcher ended, past
    /// <paramref name="limit"/> or on <paramref name="ct"/>.</summary>
    public static Run? RunLauncher(Process proc, TimeSpan limit, CancellationToken ct = default)
    {
        var printed = new StringBuilder();
        // Line by line, so what pol.exe might hold of the pipe after the watcher has gone can't keep this waiting.
        var reading = Task.Run(async () =>
        {
            while (await proc.StandardOutput.ReadLineAsync(CancellationToken.None).ConfigureAwait(false) is { } line)
                lock (printed) printed.AppendLine(line);
        });
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(ct);
        stop.CancelAfter(limit);
        try
        {
            proc.WaitForExitAsync(stop.Token).GetAwaiter().GetResult();
        }
        catch (OperationCanceledException)
        {
            try { proc.Kill(); }
            catch (Exception e) when (e is Win32Exception or InvalidOperationException) { }
            Log.Warning("The watcher was ended after {Seconds:0}s{Why}", limit.TotalSeconds, ct.IsCancellationRequested ? ": the login was cancelled" : "");
            return null;
        }
        reading.Wait(TimeSpan.FromSeconds(1));
        lock (printed) return new(proc.ExitCode, printed.ToString());
    }

    /// <summary>
    /// Starts pol.exe through the watcher and returns its pid once the hook is in it. Null when it didn't start,
    /// with the failure (<paramref name="failText"/>) or the cancel reported.
    /// </summary>
    public int? Start(ProcessStartInfo psi, IProgress<LaunchProgress>? progress, CancellationToken ct, TimeSpan limit, string failText)
    {
        using var proc = StartProcess(psi);
        var run = proc == null ? null : RunLauncher(proc, limit, ct);
        if (ct.IsCancellationRequested)
        {
            // A pol.exe the watcher already started is asked to stop: its hook reads the stop file.
            var started = run == null ? null : HookLog.StartedPid(run.Out);
            if (started is { } orphan) HookFiles.TryRequestStop(orphan);
            progress?.Report(LaunchProgress.Cancelled(started.HasValue));
            return null;
        }
        if (run is { ExitCode: 0 } && HookLog.StartedPid(run.Out) is { } pid && HookLog.Attached(run.Out))
        {
            Log.Information("The watcher started pol.exe {Pid} with the hook in it", pid);
            return pid;
        }
        if (run != null)
            Log.Error("The watcher didn't start pol.exe (exit code {Exit}): {Out}", run.ExitCode, run.Out.Trim());
        progress?.Report(LaunchProgress.Failed(failText));
        return null;
    }

    /// <summary>Has the watcher wait for pol.exe <paramref name="pid"/> to end, to log back in after a drop.</summary>
    public static void WatchForDrop(int pid)
    {
        var psi = new ProcessStartInfo(ExePath) { UseShellExecute = false, CreateNoWindow = true };
        SetArguments(psi, ["--watch", pid.ToString(System.Globalization.CultureInfo.InvariantCulture),
            Environment.ProcessPath ?? "", HookFiles.RequiredDir]);
        using var _ = Process.Start(psi);
    }
}

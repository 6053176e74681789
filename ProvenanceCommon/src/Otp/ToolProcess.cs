using System.Diagnostics;
using System.Security.Principal;
using Provenance.Common.Security;

namespace Provenance.Common.Otp;

static class ToolProcess
{
    /// <summary>
    /// When set, this replaces the protected root used by Home.
    /// </summary>
    internal static string? HomeRootForTest;

    /// <summary>
    /// This tool's fake per-user %USERPROFILE%, keyed by the current user's SID under the protected
    /// "home" folder. The AppData and Temp subfolders are created on every access.
    /// </summary>
    internal static string Home
    {
        get
        {
            // A test's root stands in for the user's SID as well, so no Windows identity is asked for.
            using var me = HomeRootForTest is null ? WindowsIdentity.GetCurrent() : null;
            var home = Path.Combine(HomeRootForTest ?? ProtectedFolders.RootSubDir("home"),
                me?.User?.Value ?? "user");
            foreach (var sub in new[] { "", @"AppData\Roaming", @"AppData\Local", "Temp" })
                Directory.CreateDirectory(Path.Combine(home, sub));
            return home;
        }
    }

    /// <summary>
    /// One place for every console helper. When hidden, no window is created and all three
    /// standard streams are redirected. The environment is always replaced by the locked set.
    /// </summary>
    internal static ProcessStartInfo StartInfo(string exe, IEnumerable<string> args, bool hidden = true)
    {
        var psi = new ProcessStartInfo(exe)
        {
            UseShellExecute = false,
            WorkingDirectory = Path.GetDirectoryName(exe) ?? ""
        };
        if (hidden)
        {
            psi.CreateNoWindow = psi.RedirectStandardOutput = psi.RedirectStandardError = psi.RedirectStandardInput = true;
        }
        LockedEnvironment(psi.Environment);
        foreach (var a in args) psi.ArgumentList.Add(a);
        return psi;
    }

    internal sealed record RunResult(int Exit, string Out, string Err)
    {
        // Tool output is kept out of ToString.
        private bool PrintMembers(System.Text.StringBuilder builder)
        {
            // This replaces the generated member list, so Exit and Err are left out too, and
            // ToString gives "RunResult { Out = *** }".
            builder.Append("Out = ***");
            return true;
        }
    }

    internal static async Task<RunResult> RunAsync(string exe, IEnumerable<string> args,
        IDictionary<string, string>? env, TimeSpan timeout, CancellationToken ct)
    {
        var psi = StartInfo(exe, args);
        // Caller values are written after the locked set, so they override it for the same key.
        if (env != null) foreach (var (key, value) in env) psi.Environment[key] = value;
        using var p = Process.Start(psi) ?? throw new InvalidOperationException(
            Path.GetFileName(exe) + " did not start.");
        // Stdin is closed at once, so a helper that reads input sees end of stream instead of
        // waiting until the timeout.
        p.StandardInput.Close();
        // Both reads start before the wait, so a helper that fills a pipe buffer cannot stall and
        // end up reported as a timeout.
        var stdout = p.StandardOutput.ReadToEndAsync(ct);
        var stderr = p.StandardError.ReadToEndAsync(ct);
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(timeout);
        try { await p.WaitForExitAsync(cts.Token); }
        catch (OperationCanceledException)
        {
            // The whole tree is killed, so child processes the helper started do not outlive the
            // run.
            try { p.Kill(entireProcessTree: true); } catch { /* already gone */ }
            // The caller's own cancellation is passed on; only the per-call timeout
            // is converted into a timeout message.
            if (ct.IsCancellationRequested) throw;
            throw new TimeoutException($"{Path.GetFileNameWithoutExtension(exe)} didn't answer within {timeout.TotalSeconds:0} seconds.");
        }
        // Bounded too: an inherited grandchild can keep the pipes open after the helper itself exited.
        try { await Task.WhenAll([stdout, stderr]).WaitAsync(TimeSpan.FromSeconds(5), ct); }
        catch (TimeoutException) { /* output abandoned; exit code is what matters */ }
        // Output that did not finish within the grace period is reported as empty.
        return new RunResult(p.ExitCode,
            stdout.IsCompletedSuccessfully ? stdout.Result : "",
            stderr.IsCompletedSuccessfully ? stderr.Result : "");
    }

    /// <summary>
    /// Replaces the environment wholesale with a minimal fixed set. The profile, AppData and temp
    /// variables point at this tool's fake per-user home, not the caller's real one.
    /// </summary>
    internal static void LockedEnvironment(IDictionary<string, string> env)
    {
        var windows = AppPaths.Windows;
        var system32 = Environment.SystemDirectory;
        var home = Home;
        env.Clear();
        env["SystemRoot"] = env["windir"] = windows;
        env["SystemDrive"] = Path.GetPathRoot(windows)?.TrimEnd('\\') ?? "C:";
        env["ComSpec"] = Path.Combine(system32, "cmd.exe");
        env["PATH"] = string.Join(';', system32, windows, Path.Combine(system32, "Wbem"));
        env["PATHEXT"] = ".COM;.EXE;.BAT;.CMD";
        env["USERPROFILE"] = home;
        env["HOMEDRIVE"] = Path.GetPathRoot(home)?.TrimEnd('\\') ?? "";
        // For example, home D:\p\home\S-1 gives HOMEDRIVE "D:" and HOMEPATH \p\home\S-1.
        env["HOMEPATH"] = home[env["HOMEDRIVE"].Length..];
        env["APPDATA"] = Path.Combine(home, "AppData", "Roaming");
        env["LOCALAPPDATA"] = Path.Combine(home, "AppData", "Local");
        env["ProgramData"] = AppPaths.CommonAppData;
        env["TEMP"] = env["TMP"] = Path.Combine(home, "Temp");
        env["USERNAME"] = Environment.UserName;
        env["USERDOMAIN"] = Environment.UserDomainName;
        env["COMPUTERNAME"] = Environment.MachineName;
        // Keeps the current directory out of executable lookup.
        env["NoDefaultCurrentDirectoryInExePath"] = "1";
    }
}

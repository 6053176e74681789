using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

using Provenance.Common.IO;
using Provenance.Common.PolFormat;
using Provenance.Common.Security;
using Provenance.Common.Settings;
using Provenance.Common.Win32;

namespace Provenance.Common.Game.ThirdParty;

// One answer each for which hook Provenance drives and where its files live, shared by every surface
public static class ThirdPartyHooks
{
    // How long a path check waits on a share before giving up
    internal static TimeSpan ShareWait = TimeSpan.FromSeconds(1.5);
    // How long a share's answer is kept
    internal static TimeSpan ShareKeep = TimeSpan.FromSeconds(10);
    // The question it asks, which the tests replace with one they answer locally
    internal static Func<string, bool> ShareExists = Directory.Exists;

    /// <summary>
    /// Answers kept per share root, ignoring case; Asking holds roots with a probe still running.
    /// </summary>
    static readonly Dictionary<string, (bool Exists, DateTime Asked)> Shares = new(StringComparer.OrdinalIgnoreCase);
    static readonly HashSet<string> Asking = new(StringComparer.OrdinalIgnoreCase);
    static readonly object ShareLock = new();

    // Where a folder really leads, or null when it lies on a share that doesn't answer
    public static string? Usable(string? dir)
    {
        if (dir is null) return null;
        string real = DriveTargets.Resolve(dir);
        string? share = ShareRoot(real);
        // Paths not on a share are returned without any probe.
        if (share is null || ShareAnswers(share)) return real;
        return null;
    }

    // For the tests: lets the next question on every share be asked again.
    internal static void ForgetShares()
    {
        lock (ShareLock) { Shares.Clear(); }
    }

    static bool ShareAnswers(string root)
    {
        Task<bool> waiting;
        lock (ShareLock)
        {
            // An answer younger than ShareKeep is reused without asking again.
            if (Shares.TryGetValue(root, out var kept) && DateTime.UtcNow - kept.Asked < ShareKeep) return kept.Exists;
            // While a probe is already running, other callers get false at once rather than
            // waiting or starting a second probe.
            if (!Asking.Add(root)) return false;
            // The probe runs apart from the caller, so the caller can stop waiting while a slow
            // share keeps its probe going until it answers.
            waiting = Task.Run(() =>
            {
                bool exists;
                // Any failure of the check counts as the share not answering.
                try { exists = ShareExists(root); }
                catch { exists = false; }
                lock (ShareLock)
                {
                    Shares[root] = (exists, DateTime.UtcNow);
                    Asking.Remove(root);
                }
                return exists;
            });
        }

        if (waiting.Wait(ShareWait)) return waiting.Result;
        lock (ShareLock)
        {
            // On timeout, false is kept only while the probe is still running, so a finished
            // probe's answer is not overwritten; the probe replaces it when it ends.
            if (Asking.Contains(root)) Shares[root] = (false, DateTime.UtcNow);
        }
        return false;
    }

    internal static string? ShareRoot(string path)
    {
        // Turns \\?\UNC\srv\games into \\srv\games by dropping the 8-character prefix.
        if (path.StartsWith(@"\\?\UNC\", StringComparison.OrdinalIgnoreCase))
            path = @"\\" + path[8..];
        else if (path.StartsWith(@"\\", StringComparison.Ordinal))
        {
            // Other device paths are never shares.
            if (path.StartsWith(@"\\?\", StringComparison.Ordinal) || path.StartsWith(@"\\.\", StringComparison.Ordinal)) return null;
        }
        else if (DriveTargets.HasDriveLetter(path) && DriveTargets.Remote(path[0])) path = DriveTargets.Real(path);
        else return null;

        if (!path.StartsWith(@"\\", StringComparison.Ordinal)) return null;
        // At most three parts: \\srv\games\Ashita gives \\srv\games, \\srv gives \\srv, and a
        // third leading slash gives null.
        var parts = path[2..].Split('\\', 3);
        return parts[0].Length == 0 ? null
            : parts.Length > 1 && parts[1].Length > 0 ? $@"\\{parts[0]}\{parts[1]}" : $@"\\{parts[0]}";
    }

    // Why a drive can't be used when it isn't there, or null when it is
    public static string? DriveProblem(string? dir)
    {
        if (dir is null) return null;
        string real = DriveTargets.Resolve(dir);
        return FolderPins.DriveMissing(real)
            ? $"Drive {char.ToUpperInvariant(real[0])}: isn't available to Provenance. If it's a SUBST drive, " +
              "choose the folder by its real path instead."
            : null;
    }

    // Refuses a drive that isn't there, or a share this account can't open, rather than firing anything.
    public static void RequireDrive(string? dir)
    {
        if (dir is null) return;
        string real = DriveTargets.Resolve(dir);
        if (real is null) return;
        string? broken = DriveProblem(real);
        if (broken is not null) throw new IOException(broken).Mark();

        // The share is checked directly here, not through the kept answers or the time limit.
        if (real.StartsWith(@"\\", StringComparison.Ordinal) && !Directory.Exists(real))
            throw new IOException(
                @$"Provenance can't open {real}, so it can't use the folder. Check the share is reachable and that " +
                "this Windows account can open it, then try again.").Mark();
    }

    // The hook a saved word names, or None when it names nothing known.
    public static ThirdPartyHook Parse(string? word) => word?.Trim().ToLowerInvariant() switch
    {
        "ashita" => ThirdPartyHook.Ashita,
        "windower" => ThirdPartyHook.Windower,
        _ => ThirdPartyHook.None,
    };

    /// <summary>
    /// Lowercase words that Parse reads back to the same hook.
    /// </summary>
    public static string Word(ThirdPartyHook hook) => hook switch
    {
        ThirdPartyHook.Ashita => "ashita",
        ThirdPartyHook.Windower => "windower",
        _ => "none",
    };

    // Where to look: what's configured for this machine first, then the given root, then Program Files
    internal static IEnumerable<string> Candidates(string? configured, string root, params string[] names)
    {
        // A blank configured path is skipped; then each Program Files root is paired with every
        // name, so two roots and two names give four more paths.
        if (!string.IsNullOrWhiteSpace(configured)) yield return configured;
        yield return root;
        foreach (var pf in ThirdPartyHookFinder.ProgramFilesRoots())
            foreach (string name in names) yield return Path.Combine(pf, name);
    }

    internal static PolRegion? RegionOfPol(string polExe)
    {
        string? folder = Path.GetDirectoryName(polExe);
        // A bare file name has no folder, so no region.
        return folder is not { Length: > 0 } ? null : PolEnv.Region(folder);
    }
}

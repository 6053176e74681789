using Provenance.Common.Credentials;
using Provenance.Common.Game;
using Provenance.Common.Game.ThirdParty;
using Provenance.Common.Install;
using Provenance.Common.Patcher;
using Provenance.Common.PolFormat;
using Provenance.Common.Settings;
using Provenance.Common.Social;
using Serilog;

namespace Provenance.Common.Login;

/// <summary>
/// The launch steps in order. Each seam below, when set, stands in for the PlayOnline session or
/// platform call it is named after.
/// </summary>
public sealed class GameLaunch
{
    private PolSession _pol;

    private ISettingsService _settings;

    public GameLaunch(PolSession pol, ISettingsService settings)
    {
        _pol = pol;
        _settings = settings;
    }

    /// <summary>How long the game's answer to the play signal is waited for.</summary>
    public static readonly TimeSpan PlayAnswerTimeout = TimeSpan.FromSeconds(15);

    internal Func<(string Windower, string App, PolRegion Region)?>? FolderSeam { get; init; }

    internal Func<string, string, PolRegion, Patcher.VersionCheck?, IProgress<PatchProgress>?, CancellationToken, Patcher.PatchResult>? UpdateSeam { get; init; }

    internal Func<string, string, PolRegion, IProgress<PatchProgress>?, CancellationToken, Patcher.VersionCheck>? CheckSeam { get; init; }

    internal Func<CancellationToken, Task<GoFullResult>>? GoFullSeam { get; init; }

    internal Action? SignalPlaySeam { get; init; }

    internal Action<string?>? WriteOptionsSeam { get; init; }

    internal Func<LaunchLogin, CancellationToken, Task<int>>? LogInSeam { get; init; }

    internal Func<Action<string>?, CancellationToken, Task<string?>>? FinishWindowerUpdateSeam { get; init; }

    internal Func<CancellationToken, Task<PlaySwitchState>>? PlaySwitchSeam { get; init; }

    /// <summary>
    ///     Claims the account.
    ///     The id before the OTP: somebody who types the right code anyway still doesn't get past the id check.
    /// </summary>
    public ClaimResult Claim(Account p, Func<string?> askOtp, Action? claimed = null)
    {
        // The account is claimed before the OTP is asked for, so a second copy is refused without
        // prompting anyone.
        if (!_pol.Records.TryClaimAccount(p.Id, out var reason))
        {
            return new(null, reason ?? "This account is in use in another copy of Provenance.");
        }

        // This runs only once the claim holds, and before any OTP prompt.
        claimed?.Invoke();
        if (!p.UseOtp)
        {
            // An empty code means no OTP is used; a null code with the cancel flag means the
            // prompt was dismissed.
            return new(string.Empty);
        }

        var code = askOtp();
        if (code == null)
        {
            // The claim is released when the prompt is dismissed, so the account isn't left held
            // with no launch behind it.
            _pol.Records.ReleaseClaim();
            return new(null, null, true);
        }

        return new(code);
    }

    /// <summary>
    ///     Starts the session ahead of the login.
    /// </summary>
    public void StartAhead(Account p, ThirdPartyHook? platform = null, string? profile = null)
    {
        // With the login seam set, the session is never started ahead, because LogInAsync doesn't
        // use the session's connect either.
        if (LogInSeam != null)
        {
            return;
        }

        _pol.StartAhead(p.Id, AheadFor(platform, profile));
    }

    /// <summary>
    ///     The session options known up front: the platform and its profile.
    /// </summary>
    internal static SessionOptions AheadFor(ThirdPartyHook? platform, string? profile) =>
        new(false, profile, 0, null, null, null, false, null, null, false, null, platform, false, null, null, false);

    public void DropAhead() => _pol.DropAhead();

    public async Task<LogInResult> LogInAsync(LaunchLogin l, CancellationToken ct)
    {
        // LastRefusalReason is read after the connect, so it belongs to this attempt, or to
        // whatever the session last held when the seam answers instead.
        var code = LogInSeam != null
            ? await LogInSeam(l, ct)
            : await _pol.ConnectAsync(RequestFor(l), ct);
        return new(code, _pol.LastRefusalReason);
    }

    /// <summary>
    /// ProfileId is the account's Id and the options' HandleKey its HandleKey. The character and
    /// world go in as overrides, which the session names ahead of the account's saved ones.
    /// </summary>
    internal static LoginRequest RequestFor(LaunchLogin l) =>
        new(l.Pol, l.SquareEnix, l.Otp)
        {
            ProfileId = l.Account.Id,
            Progress = l.Progress,
            AskHandleName = l.AskHandleName,
            BeforePol = l.BeforePol,
            Options = new(l.Lean, l.ThirdPartyHookProfile, l.HomeSlot, HandleKey: l.Account.HandleKey, Plain: l.Plain, Platform: l.Platform, CharacterOverride: l.Character, WorldOverride: l.World)
        };

    public (string Windower, string App, PolRegion Region)? GameFolders()
    {
        if (FolderSeam != null)
        {
            return FolderSeam();
        }

        var region = _settings.RegionOrDefault;
        var windower = PolPaths.TryGetInstallFolder(region, GameProduct.Game);
        // The viewer folder is looked up only once the game folder is found. Both are needed, so
        // either one missing gives null.
        var app = windower == null ? null : PolPaths.TryGetInstallFolder(region, GameProduct.Viewer);

        return app == null ? null : (windower, app, region);
    }

    /// <summary>
    ///     Ahead of the game's version poll, so it can't be mid-poll when the patch starts.
    /// </summary>
    public Task<PlaySwitchState> PlaySwitchAsync(CancellationToken ct = default, bool fresh = false)
    {
        if (PlaySwitchSeam != null)
        {
            return PlaySwitchSeam(ct);
        }

        var dirs = GameFolders();

        // With no install found, the switch reads Open without asking.
        return dirs == null
            ? Task.FromResult(PlaySwitchState.Open)
            : PlaySwitch.AskAsync(dirs.Value.Region, ct, fresh);
    }

    /// <summary>
    ///     Updates the game, unless an earlier check already failed.
    /// </summary>
    public async Task<GameUpdateResult> UpdateGameAsync(IProgress<PatchProgress>? progress, CancellationToken ct, GameCheck? known = null)
    {
        var dirs = GameFolders();
        if (dirs == null)
        {
            // With no install found, there is nothing to update, so this counts as success.
            return new(true, false, null);
        }

        // A failed earlier check is handed back as this update's error, and the update is not
        // tried.
        if (known?.Error is { } c)
        {
            return new(false, false, c);
        }

        var update = UpdateSeam ?? PolUpdates.UpdateFfxi;
        try
        {
            // The check's version, if any, goes to the update. The token also goes to Task.Run, so
            // a cancel before it starts skips the update.
            await Task.Run(() => update(dirs.Value.Windower, dirs.Value.App, dirs.Value.Region, known?.Version, progress, ct), ct);

            return new(true, false, null);
        }
        catch (OperationCanceledException ex)
        {
            // Any cancellation is reported through the cancelled flag, even one that didn't come
            // from ct.
            return new(false, true, ex);
        }
        catch (Exception ex)
        {
            return new(false, false, ex);
        }
    }

    /// <summary>
    ///     Asks whether the game is out of date, without changing anything.
    /// </summary>
    public GameCheck? CheckGame(IProgress<PatchProgress>? progress, CancellationToken ct)
    {
        var dirs = GameFolders();
        if (dirs == null)
        {
            return null;
        }

        try
        {
            var check = CheckSeam ?? PolUpdates.CheckFfxi;
            return new(check(dirs.Value.Windower, dirs.Value.App, dirs.Value.Region, progress, ct), null);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            return null;
        }
        catch (Exception ex)
        {
            return new(null, ex);
        }
    }

    /// <summary>
    ///     Waits out Windower's own update if the launch didn't; returns its notice, if it had one.
    /// </summary>
    public async Task<string?> FinishWindowerUpdateAsync(Action<string>? saying, CancellationToken ct = default)
    {
        if (FinishWindowerUpdateSeam != null)
        {
            return await FinishWindowerUpdateSeam(saying, ct);
        }

        // Only a Windower session with an update of its own has anything to wait for.
        if (_pol.SessionPlatform != ThirdPartyHook.Windower || _pol.Windower.Update is not { } update)
        {
            return null;
        }

        if (!update.Finished)
        {
            saying?.Invoke("Finishing Windower's update...");
            if (!await update.WaitAsync(ct))
            {
                Log.Warning("Windower's update is still going past its limit, the game starts anyway");
            }
        }

        // The notice is taken even when the wait ran past its limit.
        return update.TakeNotice();
    }

    public Task<GoFullResult> GoFullAsync(CancellationToken ct) => GoFullSeam != null ? GoFullSeam(ct) : _pol.GoFullAsync(ct);

    public Task<PreLaunchResult> LinkAsync(Func<string, bool> ask, Action<string> failed, Action<string>? saying, Func<string?> pageWaiting, Func<int, bool>? alive, Func<int, PolSocialSnapshot> read)
    {
        var link = new PreLaunchLink
        {
            Pid = () => _pol.Pid,
            Ask = ask,
            Failed = failed,
            Saying = saying,
            PageWaiting = pageWaiting,
            Alive = alive ?? ProcessStamp.PidRunning,
            Read = read
        };

        return link.RunAsync();
    }

    /// <summary>
    /// First-start settings are always written; the PlayOnline settings only when the viewer folder
    /// is found.
    /// </summary>
    public void WriteOptions(string? profileId)
    {
        if (WriteOptionsSeam != null)
        {
            WriteOptionsSeam(profileId);
            return;
        }

        // first-start answers
        FfxiSettings.WriteFirstStartSettings(_settings.RegionOrDefault);

        // the PlayOnline settings go in with the launch
        var viewer = PolPaths.TryGetInstallFolder(_settings.RegionOrDefault, Install.GameProduct.Viewer);
        if (viewer != null)
        {
            WritePolOptions(profileId, viewer);
        }
    }

    /// <summary>
    ///     Writes the PlayOnline settings from this app's settings.
    /// </summary>
    internal void WritePolOptions(string? profileId, string viewer)
    {
        // the session's own account, which may not be the one on screen
        try
        {
            var account = _settings.Current.Profiles.FirstOrDefault(p => p.Id == profileId);
            // A null profileId never matches, so it lands here too and nothing is written.
            if (account == null)
            {
                Log.Warning("The session's account is gone, its PlayOnline settings aren't written");
                return;
            }

            // the chat filter and auto-disconnect come off disk, not from the session's copy
            var settings = _settings.Current;
            // The saved file is read under the settings lock. A value the file lacks keeps the
            // session's value.
            using (_settings.HoldLock())
            {
                var saved = _settings.ReadSaved();
                if (saved != null)
                {
                    settings.ChatLanguageFilter = saved.ChatLanguageFilter ?? settings.ChatLanguageFilter;
                    settings.AutoDisconnectMinutes = saved.AutoDisconnectMinutes ?? settings.AutoDisconnectMinutes;
                }
            }

            // before the game starts, only its own slot
            PolOptions.Apply(settings, viewer, PolOptions.SlotInUse(viewer, account.HomeSlot), _settings.RegionOrDefault);
        }
        catch (Exception ex)
        {
            // A failure here is only logged; the launch goes on.
            Log.Warning(ex, "Could not write the PlayOnline settings before the game starts");
        }
    }

    /// <summary>
    ///     The pre-launch file backup if its setting is on.
    /// </summary>
    public async Task<string?> BackUpAsync(string? accountBoot, Action<string>? saying, Func<LauncherSettings, string, BackupSources>? sources = null)
    {
        // The saved settings come first, so a change on disk counts; Current is used when nothing
        // is saved.
        var settings = _settings.ReadSaved() ?? _settings.Current;
        if (!settings.BackupGameSettings)
        {
            return null;
        }

        saying?.Invoke("Backing up your game settings...");
        var region = _settings.RegionOrDefault;
        var platform = _pol.SessionPlatform;
        // With no boot profile given, the session's hook profile is used.
        accountBoot ??= _pol.SessionHookProfile;
        // Region and platform are read here, before the backup moves to the thread pool.
        sources ??= (cfg, boot) => GameBackupPolicy.SourcesFor(cfg, region, boot, platform);

        return await Task.Run(() => GameBackupPolicy.BeforePlay(settings, () => sources(settings, accountBoot!)));
    }

    /// <summary>
    ///     Signals the game to play; a missing credential key gives its message.
    /// </summary>
    public PlaySignal SignalPlay()
    {
        try
        {
            (SignalPlaySeam ?? _pol.SignalPlay)();
            return new(true);
        }
        catch (Exception ex)
        {
            // Only a missing credential key gives a message to show; every failure still carries
            // its exception.
            return new(false, ex is CredentialKeyUnavailableException ? ex.Message : null, ex);
        }
    }

    /// <summary>
    ///     Waits for the game's answer to the play signal.
    /// </summary>
    public Task<string> WaitForPlayAnswerAsync() => _pol.WaitForPlayAnswerAsync(PlayAnswerTimeout);
}

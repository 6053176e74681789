/*
 * Starts a login for one request and tracks what that launch asked for. A session whose game is
 * still marked played refuses to start again. Otherwise the character and world are recorded first
 * so ForLaunch copies them into the stamped options, NoteLaunch records the platform and hook
 * profile, and ConnectCore runs on the thread pool. Any result other than 0, a throw included,
 * gives back the session record claim. PlatformFor, SessionPlatform and SessionHookProfile tell
 * this launch's choice apart from the account's default.
 */
namespace Provenance.Common.Login;

using Provenance.Common.Credentials;
using Provenance.Common.Game;
using Provenance.Common.Game.Ashita;
using Provenance.Common.Game.ThirdParty;
using Provenance.Common.Game.Windower;
using Provenance.Common.Hook;
using Provenance.Common.PolFormat;
using Provenance.Common.Settings;
using Provenance.Common.Social;
using Provenance.Common.Patcher;
using Provenance.Common.Logging;
using Serilog;

public sealed partial class PolSession : IDisposable
{
    public async Task<int> ConnectAsync(LoginRequest request, CancellationToken ct = default)
    {
        if (Volatile.Read(ref _played))
        {
            throw Shown.Mark<InvalidOperationException>(new InvalidOperationException(
                "Provenance is still finishing your last game. Close Provenance and open it again, then log in."));
        }
        LastRefusalReason = null;
        // Must run before ForLaunch, which reads _named into CharacterOverride and WorldOverride.
        NameCharacter(request.Options?.CharacterOverride, request.Options?.WorldOverride);

        SessionOptions options = ForLaunch(request.Options, request.ProfileId);
        NoteLaunch(options);
        LoginRequest stamped = request with { Options = options };
        // rc starts at -5 so that a throw or cancellation out of ConnectCore still counts as
        // non-zero in the finally and releases the claim.
        int rc = -5;
        try
        {
            rc = await Task.Run(() => ConnectCore(stamped, ct), ct);
            return rc;
        }
        finally
        {
            if (rc != 0)
            {
                Records.ReleaseClaim();
            }
        }
    }

    internal void NameCharacter(string? name, string? world) => _named = (name, world);

    public ThirdPartyHook Platform => _settings.Current.ThirdPartyHookPlatform;

    // What this launch asks for, as opposed to the account's default.
    internal ThirdPartyHook PlatformFor(SessionOptions options) =>
        !options.Plain ? options.Platform ?? Platform : ThirdPartyHook.None;

    // What the launch this session is holding a game for actually used. Falls back to the
    // account's own when nothing was launched yet.
    public ThirdPartyHook SessionPlatform => _launched?.Platform ?? Platform;

    public string? SessionHookProfile => _launched?.Profile;

    // What a launch is about to do, recorded as the session launches it.
    internal void NoteLaunch(SessionOptions options)
    {
        // Stays null when the launch sets none of Plain, Platform or ThirdPartyHookProfile, so
        // SessionPlatform and SessionHookProfile fall back to the account; a Plain launch records
        // None.
        _launched = options.Plain || options.Platform is not null || options.ThirdPartyHookProfile is not null
            ? (PlatformFor(options), options.ThirdPartyHookProfile)
            : null;
    }

    /// <summary>
    /// Per-pid entry in _games: the relay following that pid's hook log, and when Play was
    /// signalled, so LogGameEnd can log how long the game ran.
    /// </summary>
    private sealed class Watched
    {
        public Watched(IDisposable? hookLog) => HookLog = hookLog;

        public IDisposable? HookLog { get; }

        public DateTime? PlayedAt { get; set; }
    }
}

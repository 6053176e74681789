namespace Provenance.Common.Login;

using System.ComponentModel;

using Provenance.Common.Credentials;
using Provenance.Common.IO;

/// <summary>
/// Credentials for the lifetime of one FFXI launch: the per-launch hook credentials and any one-shot login
/// credentials written along the way. A launch's entries are never removed by the launch that finished:
/// every launch id is remembered, and only the process itself removes them, at the very end, through
/// <see cref="DeleteLaunches"/>. The periodic sweep covers anything that path misses.
/// </summary>
public sealed class LaunchCredentials
{
    /// <summary>The prefix shared by every launch's credential entries, so abandoned ones can be swept up.</summary>
    const string LaunchKeyPrefix = "LAUNCH:";

    /// <summary>How the key of a launch's handle-name entry ends, after the launch id and a colon.</summary>
    const string HandleKind = "HANDLE";

    /// <summary>How the key of a launch's Play entry ends, after the launch id and a colon.</summary>
    const string PlayKind = "PLAY";

    /// <summary>How often the leftover sweep runs.</summary>
    internal static readonly TimeSpan SweepInterval = TimeSpan.FromMinutes(10);

    /// <summary>How old a launch's credentials have to be before a sweep removes them.</summary>
    static readonly TimeSpan LeftoverAge = TimeSpan.FromMinutes(10);

    /// <summary>
    /// The keyless store does every delete and sweep; saves and reads go through Wrapped.
    /// </summary>
    readonly WindowsCredentialStore _store;
    /// <summary>
    /// A factory, called on every access, so a key dropped by DropKey is read again on next use.
    /// </summary>
    readonly Func<WindowsCredentialStore> _wrapped;
    readonly Action? _dropKey;
    readonly Timer? _sweepTimer;
    /// <summary>
    /// Written by the shutdown thread and read on the timer's thread-pool thread.
    /// </summary>
    volatile bool _sweepsStopped;

    /// <summary>The credential entry that hands a password to the launch with this id.</summary>
    internal static string ChatKey(string launchId) => LaunchKeyPrefix + launchId + ":CHAT";

    /// <summary>A <see cref="ChatKey"/>'s Windows target, the form the hook looks the entry up by.</summary>
    internal static string ChatTarget(string launchId) => Target(ChatKey(launchId));

    /// <summary>Production credentials, swept every <see cref="SweepInterval"/>.</summary>
    public LaunchCredentials() : this(CredentialKey.Keyless, CredentialKey.Wrapped, SweepInterval,
        CredentialKey.Reload) { }

    /// <summary>
    /// Every launch id handed out since start-up, and so every entry that may still be waiting for the hook to
    /// read it. Kept until the process ends rather than per launch.
    /// </summary>
    readonly HashSet<string> _usedLaunchIds = [];
    /// <summary>
    /// Guards _usedLaunchIds, which NewLaunchId and DeleteLaunches may touch from different
    /// threads.
    /// </summary>
    readonly object _ids = new();

    internal LaunchCredentials(WindowsCredentialStore keyless, Func<WindowsCredentialStore> wrapped,
        TimeSpan sweepEvery, Action? dropKey = null)
    {
        _store = keyless;
        _wrapped = wrapped;
        _dropKey = dropKey;
        // One sweep at start-up also catches entries a process that ended without DeleteLaunches
        // left behind.
        DeleteLeftovers();
        // The first periodic sweep comes one interval after construction, not at once.
        _sweepTimer = new Timer(_ => SweepLeftovers(),
            null, sweepEvery, sweepEvery);
    }

    /// <summary>The launch id of the launch in progress, or null before a launch has started.</summary>
    internal string? LaunchId { get; private set; }

    /// <summary>Runs once per sweep, before the leftovers are removed.</summary>
    internal Action? OnSweep { get; init; }

    /// <summary>
    /// The store that protects saved entries with the emulator's key (HAND-406), read each time a credential
    /// is touched.
    /// </summary>
    WindowsCredentialStore Wrapped => _wrapped();

    /// <summary>
    /// The reason a launch cannot begin logging into PlayOnline, or null when it can. Checked before anything
    /// that costs time, so a launch that will only fail is stopped where the player can still be told why.
    /// </summary>
    internal string? KeyForLogIn()
    {
        try
        {
            // Asking for the store is enough to find out whether its key opens.
            _ = Wrapped;
            // Only the getter is called: the factory throws CredentialKeyUnavailableException when
            // the key does not open.
            return null;
        }
        catch (CredentialKeyUnavailableException)
        {
            return "Provenance can't open the key that protects your saved login details. "
                + "Restart Provenance and try again.";
        }
    }

    /// <summary>
    /// Makes the key be read again for the next credential it is handed (<see cref="Wrapped"/>). Failures are
    /// logged and ignored.
    /// </summary>
    internal void DropKey()
    {
        try { _dropKey?.Invoke(); }
        catch (Exception e)
        {
            Serilog.Log.Warning(e, "Could not read the key file again after the hook could not read an entry");
        }
    }

    void SweepLeftovers()
    {
        // A tick already queued when StopSweeps sets the flag returns here without touching the
        // store.
        if (_sweepsStopped) return;
        OnSweep?.Invoke();
        DeleteLeftovers();
    }

    /// <summary>
    /// Removes every leftover launch credential entry older than <see cref="LeftoverAge"/>, which is what a
    /// launch killed while it was waiting on its hook's answer leaves behind.
    /// </summary>
    void DeleteLeftovers()
    {
        try
        {
            // The age limit spares a running launch's entries that its hook has yet to read: one
            // written 3 minutes ago stays, one written 11 minutes ago goes.
            var removed = _store.DeleteByPrefix(LaunchKeyPrefix, LeftoverAge);
            if (removed > 0)
                Serilog.Log.Warning("Removed {Count} leftover one-shot login credential(s)", removed);
        }
        catch (Exception e) { Serilog.Log.Warning(e, "Sweep of leftover login credentials failed"); }
    }

    /// <summary>Stops the periodic sweep and waits for one that is already running to finish, for shutdown.</summary>
    internal void StopSweeps()
    {
        // Set before the timer is disposed, so a callback that starts in between still returns
        // early.
        _sweepsStopped = true;
        try
        {
            using var stopped = new ManualResetEvent(false);
            // Dispose returns false when the timer was already disposed and will never signal;
            // waiting then would hang, so a second StopSweeps skips the wait.
            if (_sweepTimer!.Dispose(stopped))
                stopped.WaitOne();
        }
        catch (Exception e) { Serilog.Log.Warning(e, "Stopping the sweep of leftover login credentials failed"); }
    }

    /// <summary>
    /// Begins a new launch: every entry written afterwards belongs to this id. A launch's entries are never
    /// deleted here but only by the process itself, at the end, through <see cref="DeleteLaunches"/>.
    /// </summary>
    internal string NewLaunchId()
    {
        var launchId = ShortId.New(12);
        // Recorded before anything is written under it, so DeleteLaunches covers a launch that
        // never finishes.
        lock (_ids) _usedLaunchIds.Add(launchId);
        LaunchId = launchId;
        return launchId;
    }

    /// <summary>
    /// The launch has ended: further entries are not its business. The ids still accumulate, so the final
    /// removal covers everything that remains.
    /// </summary>
    internal void ForgetLaunch() => LaunchId = null;

    /// <summary>
    /// Removes every launch's credential entries. A prefix, so an entry for an OTP that was not supplied is
    /// removed too. Failures are logged and ignored: a leftover expires and is swept.
    /// </summary>
    internal void DeleteLaunches()
    {
        string[] ids;
        // Copied and cleared under the lock and deleted outside it, so store calls never hold the
        // lock and a second call finds nothing to repeat.
        lock (_ids) { ids = [.. _usedLaunchIds]; _usedLaunchIds.Clear(); }
        foreach (var id in ids)
        {
            // The trailing colon keeps id "abc" from also removing the entries of a launch whose
            // id starts with "abcd".
            try { _store.DeleteByPrefix(LaunchKeyPrefix + id + ":"); }
            catch (Exception e) { Serilog.Log.Warning(e, "Removing the one-shot login credentials of a launch failed"); }
        }
    }

    /// <summary>The credential entry that carries <paramref name="kind"/> to the current launch.</summary>
    string Key(string kind) => LaunchKeyPrefix + LaunchId + ":" + kind;

    /// <summary>A <see cref="Key"/>'s Windows target, the form the hook looks the entry up by.</summary>
    string TargetOf(string kind) => Target(Key(kind));

    /// <summary>A stored credential entry's Windows target.</summary>
    internal static string Target(string key) => "Provenance:" + key;

    /// <summary>
    /// The name a credential entry was saved under, read without its secret, or null when the entry is
    /// unreadable.
    /// </summary>
    string? SavedUserName(string key)
    {
        // Null fails the name match in TargetsFor, so one-shot entries are saved instead.
        try { return Wrapped.ReadUserName(key); }
        catch (CredentialUnreadableException) { return null; }
    }

    /// <summary>Saves a single-use credential for the current launch and returns its target.</summary>
    string SaveOneShot(string kind, string user, string secret, List<string> keys)
    {
        // Recorded so CleanupOneShots can remove it when the hook never reads it.
        var key = Key(kind);
        Wrapped.Save(key, user, secret, oneShot: true);
        keys.Add(key);
        return Target(key);
    }

    /// <summary>
    /// Builds the hook's target set for a launch, saving a one-shot credential for anything the supplied
    /// credentials replace. The login profile's own POL and SEA entries stand in when they already hold
    /// exactly what this launch supplies, matched by name.
    /// </summary>
    internal HookEnvironment.Targets TargetsFor(LoginRequest request, List<string> keys)
    {
        string pol, sea;
        // Ends up as POL, SEA, OTP when one-shots are saved, or only OTP when the profile's
        // entries are used.
        var keysTried = new List<string> { "OTP" };

        // A blank or whitespace profile id counts as no profile.
        var profile = string.IsNullOrWhiteSpace(request.ProfileId) ? null
            : request.ProfileId;
        // Only the saved names are compared, never the secrets. The profile's entries are then
        // used as they are and never added to keys, so CleanupOneShots cannot delete them.
        if (profile is not null
            && SavedUserName("POL:" + profile) == request.Pol.PolId
            && SavedUserName("SEA:" + profile) == request.SquareEnix.Username)
        {
            pol = Target("POL:" + profile);
            sea = Target("SEA:" + profile);
        }
        else
        {
            pol = SaveOneShot("POL", request.Pol.PolId, request.Pol.Password, keys);
            sea = SaveOneShot("SEA", request.SquareEnix.Username, request.SquareEnix.Password, keys);
            // Put at the front so POL and SEA come before OTP.
            keysTried.InsertRange(0, ["POL", "SEA"]);
        }

        // A blank OTP gives a null target and writes no entry.
        var otp = string.IsNullOrWhiteSpace(request.Otp) ? null
            : SaveOneShot("OTP", "otp", request.Otp.Trim(), keys);
        // A launch that uses none of them still has to clean up the ones it may have left behind.
        keys.AddRange([Key(HandleKind), Key(PlayKind)]);

        // Needs NewLaunchId first; ChatTarget is built from LaunchId.
        return new HookEnvironment.Targets(pol, sea, keysTried, otp,
            Handle: TargetOf(HandleKind), Play: TargetOf(PlayKind),
            Chat: ChatTarget(LaunchId!));
    }

    /// <summary>Saves the handle name the launch created, for the hook to claim if PlayOnline asks for one.</summary>
    internal void SaveHandle(string name) =>
        Wrapped.Save(Key(HandleKind), "handle", string.IsNullOrWhiteSpace(name) ? "" : name.Trim(), oneShot: true);

    /// <summary>Removes every entry this launch has written so far, for when the hook did not take them in time.</summary>
    internal void CleanupOneShots(List<string> keys)
    {
        foreach (var key in keys)
        {
            // A key that fails to delete is skipped so the rest are still tried.
            try { _store.Delete(key); }
            catch (Win32Exception) { }
        }

        // Cleared so a later call does not delete the same keys again.
        keys.Clear();
    }

    /// <summary>Hands a room's password to the hook (HAND-342), under this launch's one-shot scheme.</summary>
    public bool SaveChatPassword(string token, string password)
    {
        // No launch of our own, so there is no hook to hand it to.
        var id = LaunchId;
        // LaunchId is read once into a local, so a ForgetLaunch on another thread cannot make it
        // null between the check and the save.
        if (id is null) return false;
        try
        {
            // The token goes in the user-name field.
            Wrapped.Save(ChatKey(id), token, password, oneShot: true);
            return true;
        }
        catch (Exception e)
        {
            Serilog.Log.Warning(e, "Could not hand the room password to the hook");
            return false;
        }
    }

    /// <summary>Removes a room password nothing has opened, because the launch's hook did not take it in time.</summary>
    public void DropChatPassword()
    {
        // Only where there is a launch.
        var id = LaunchId;
        if (id is not null)
        {
            try { _store.Delete(ChatKey(id)); }
            catch (Win32Exception) { }
        }
    }

    /// <summary>Authorizes the hook to click Play once, for this launch only.</summary>
    internal void SavePlay() =>
        Wrapped.Save(Key(PlayKind), "play", "go", oneShot: true);

    /// <summary>Removes the Play entry, since the hook never opened it (the game was never started).</summary>
    internal void DeletePlay()
    {
        // Without a launch id, Key would build a key with no id in it.
        if (LaunchId is null) return;
        try { _store.Delete(Key(PlayKind)); }
        catch (Exception e) { Serilog.Log.Warning(e, "Could not remove the Play entry of the game that did not start"); }
    }
}

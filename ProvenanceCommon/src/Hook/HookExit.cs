namespace Provenance.Common.Hook;

/// <summary>
/// The exit codes pol_hook.dll ends pol.exe with when it gives a log-in up; any other code is pol.exe's own.
/// The native hook isn't in this repository: its numbers must stay these.
/// </summary>
public enum HookExit
{
    /// <summary>The hook didn't find what it needs in this build of PlayOnline.</summary>
    AddressesNotFound = 201,

    /// <summary>The saved details couldn't be read.</summary>
    DetailsUnreadable = 202,

    /// <summary>The account has no handle, and none was made.</summary>
    NoHandle = 203,

    /// <summary>The folder of the hook's files (POL_IPC_DIR) was missing or not safe.</summary>
    BadIpcFolder = 204,

    /// <summary>Something in pol.exe's start wasn't safe to log in with.</summary>
    UnsafeStart = 205,

    /// <summary>The game itself didn't start.</summary>
    GameStartFailed = 206,

    /// <summary>PlayOnline refused the details.</summary>
    Refused = 207,

    /// <summary>PlayOnline turned the account away.</summary>
    TurnedAway = 208,

    /// <summary>One of the lists PlayOnline sends at log-in didn't come.</summary>
    ListLoadFailed = 209,
}

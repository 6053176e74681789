namespace Provenance.Common.Login;

/// <summary>
/// The kind of a log-in that failed, for the message Home shows.
/// </summary>
public enum AccountFailureKind
{
    /// <summary>The password, or nothing the other kinds cover.</summary>
    Account,

    /// <summary>The ID or password is missing or couldn't be read.</summary>
    Credential,

    /// <summary>The sign-in code.</summary>
    OneTimePassword,

    /// <summary>PlayOnline has declared the account unusable.</summary>
    AccountBlocked,

    /// <summary>PlayOnline's files are damaged on this computer.</summary>
    Install,

    /// <summary>Play is switched off for FINAL FANTASY XI (<see cref="PlaySwitch"/>).</summary>
    CantPlay,

    /// <summary>Windower, Ashita, the game's update or the credential key: nothing the account can mend.</summary>
    Platform,

    /// <summary>Nothing about the account itself, so it is never turned off for it.</summary>
    None,
}

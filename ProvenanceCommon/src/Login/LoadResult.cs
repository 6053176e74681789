namespace Provenance.Common.Login;

/// <summary>How a log-in ended (<see cref="LogInResult.Code"/>, <see cref="GoFullResult.Code"/>).</summary>
public static class LoadResult
{
    /// <summary>
    /// 0 is logged in; each failure is a negative code saying where the log-in broke. Codes used only as numbers:
    /// -3 a probe PlayOnline accepted, -8 cancelled, -13 offline.
    /// </summary>
    public static class Codes
    {
        /// <summary>PlayOnline refused the details; its reason comes with it (<see cref="LogInResult.Refusal"/>).</summary>
        public const int Refused = -2;

        /// <summary>A saved password couldn't be handed to PlayOnline.</summary>
        public const int MissingPassword = -4;

        /// <summary>PlayOnline didn't start: it isn't installed, its files are missing or damaged, or the hook couldn't run it.</summary>
        public const int PolNotInstalled = -5;

        /// <summary>PlayOnline went silent during the log-in.</summary>
        public const int PolNotResponding = -6;

        /// <summary>The account has no PlayOnline handle, and none was made.</summary>
        public const int StoreReset = -7;

        /// <summary>PlayOnline didn't accept the handle name given.</summary>
        public const int HandleRefused = -9;

        /// <summary>PlayOnline turned the account away with a notice.</summary>
        public const int RefusedAccountBlocked = -10;

        /// <summary>The saved details are missing, unreadable or unusable: they are needed again.</summary>
        public const int MissingDetails = -11;

        /// <summary>The log-in didn't finish: a server or one of the lists failed, or PlayOnline closed.</summary>
        public const int Unconfirmed = -12;
    }
}

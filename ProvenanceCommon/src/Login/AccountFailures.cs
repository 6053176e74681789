namespace Provenance.Common.Login;

/// <summary>
/// How the saved-account log-in failed, for the message Home shows.
///
/// <para>A wrong ID or password needs different words from a blocked account or a damaged
/// install. Those come through as different codes, so this keeps them apart.</para>
/// </summary>
public static class AccountFailures
{
    /// <summary>
    /// What kind of failure a PlayOnline code is, without needing a catch block.
    ///
    /// <para>-2 is a refusal, sent back alongside a reason code, and that reason is what says
    /// which kind of failure it was.</para>
    /// </summary>
    public static AccountFailureKind Classify(int code, int? refusalReason, bool usesOtp)
    {
        // This is checked first, so a blocked account never falls through to the general account
        // kind below.
        if (code == LoadResult.Codes.RefusedAccountBlocked)
            return AccountFailureKind.AccountBlocked;

        if (code == LoadResult.Codes.MissingDetails)
            return AccountFailureKind.Credential;

        if (code == LoadResult.Codes.PolNotInstalled)
            return AccountFailureKind.Install;

        // Any other code is an account failure, whatever the refusal reason says.
        if (code != LoadResult.Codes.Refused)
            return AccountFailureKind.Account;

        // A null reason lands on the default and counts as an account failure.
        return refusalReason switch
        {
            -5312 or -5311
                => usesOtp ? AccountFailureKind.Account : AccountFailureKind.Credential,

            -5310 => AccountFailureKind.AccountBlocked,

            -204 => AccountFailureKind.Install,

            -205 or -203 or -202 => AccountFailureKind.Credential,

            _ => AccountFailureKind.Account
        };
    }
}

namespace Provenance.Common.Login;

/// <summary>
/// Rules for the background account check: map the probe's result to a verdict, and after
/// repeated refusals of the same ID build the question asked before the next try.
/// </summary>
public static class AccountCheckRules
{
    /// <summary>The status line while the background check runs.</summary>
    public const string VerifyingText = "Verifying your account information...";

    /// <summary>Successive same-ID refusals from here ask before the next try.</summary>
    public const int AskAt = 2;

    /// <summary>What the probe's code means (<paramref name="code"/>; <paramref name="refusal"/>
    /// is the refusal detail that comes with an authorization failure, null when there is none).</summary>
    public static AccountCheckVerdict Judge(int code, int? refusal) => code switch
    {
        0 or -3 => AccountCheckVerdict.Accepted,
        -8 => AccountCheckVerdict.Cancelled,
        -2 => refusal switch                              // AuthorizationFailed
        {
            null or -5312 or -5311 or -203 or -202 => AccountCheckVerdict.Refused,
            -205 => AccountCheckVerdict.Locked,
            _ => AccountCheckVerdict.CouldNot,
        },
        _ => AccountCheckVerdict.CouldNot,
    };

    /// <summary>The text of the caution when <paramref name="refused"/> logins came
    /// back with this ID's refusal, or null with fewer than <see cref="AskAt"/>.</summary>
    public static string? LockoutQuestion(int refused) => refused >= AskAt
        ? $"PlayOnline has refused the password for this PlayOnline ID {refused} times in a row. "
          + "Three wrong passwords in a row lock an account for a while, so the next wrong one could do that.\n\n"
          + "Log in to check it now?"
        : null;
}

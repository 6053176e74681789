namespace Provenance.Common.Login;

/// <summary>What the background account check made of the probe's result (<see cref="AccountCheckRules.Judge"/>).</summary>
public enum AccountCheckVerdict
{
    /// <summary>PlayOnline took the details.</summary>
    Accepted,

    /// <summary>The check was cancelled before it had an answer.</summary>
    Cancelled,

    /// <summary>PlayOnline refused the ID or a password.</summary>
    Refused,

    /// <summary>PlayOnline has locked the account after wrong passwords.</summary>
    Locked,

    /// <summary>No answer about the details either way.</summary>
    CouldNot,
}

namespace Provenance.Common.Login;

/// <summary>The box of the account dialog a <see cref="FormProblem"/> is about.</summary>
public enum AccountField
{
    PolId,
    PolPassword,
    SquareEnixId,
    SquareEnixPassword,
    OtpItem,
}

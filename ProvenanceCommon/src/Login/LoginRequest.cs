using System.Text;
using Provenance.Common.Credentials;
using Provenance.Common.Game;

namespace Provenance.Common.Login;

/// <summary>
/// Everything one login starts from: the accounts, the one-time code, and the settings it plays with.
/// </summary>
public sealed record LoginRequest(PolAccount Pol, SquareEnixAccount SquareEnix, string Otp)
{
    /// <summary>
    /// This makes the record's ToString print only "Otp = ***", so logging a request never writes
    /// the one-time code, the accounts or any other member.
    /// </summary>
    private bool PrintMembers(StringBuilder builder)
    {
        builder.Append("Otp = ***");
        return true;
    }

    /// <summary>The profile the game is then started for: where the hook's files go and whose slots are read back.</summary>
    public string ProfileId { get; init; }
    public IProgress<LaunchProgress> Progress { get; init; }

    /// <summary>Asked once, before the game starts, when the game still needs a handle and the account doesn't have one.</summary>
    public Func<string> AskHandleName { get; init; }

    /// <summary>
    /// Asked once, before the driven part of the login opens Pol Auth: false cancels the login there.
    /// </summary>
    public Func<bool> BeforePol { get; init; }
    /// <summary>
    /// This is never null unless a caller sets it so.
    /// </summary>
    public SessionOptions Options { get; init; } = new();
}

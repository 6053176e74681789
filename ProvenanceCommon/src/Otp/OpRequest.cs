using Provenance.OtpHelper;

namespace Provenance.Common.Otp;

/// <summary>
/// What to ask 1Password — <em>what</em> as data, never a command line, so it crosses a process
/// boundary without anything being parsed on it.
/// </summary>
/// <remarks>
/// Whether the helper asks or Provenance itself does, they say the same words:
/// <see cref="OpCommand.Arguments"/>, built nowhere else, so the two can't drift apart.
/// </remarks>
internal sealed record OpRequest(string Mode, string Item, string Account)
{
    /// <summary>The accounts 1Password has.</summary>
    internal static OpRequest Accounts { get; } = new("accounts", "", "");

    /// <summary>
    /// Item and account travel as data and reach op only through OpCommand.Arguments, the same list
    /// either runner uses.
    /// </summary>
    internal static OpRequest Otp(string item, string account) => new("otp", item, account);

    /// <summary>The command line this asks <c>op</c> — built nowhere else.</summary>
    internal IReadOnlyList<string> Args => OpCommand.Arguments(Mode, Item, Account);
}

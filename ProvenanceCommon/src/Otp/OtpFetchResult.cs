using System.Text;

namespace Provenance.Common.Otp;

/// <summary>
/// What fetching a one-time code gave back — a named type, so the two platforms' one-time code pages
/// can name it when they hand it to the admin.
/// </summary>
public sealed record OtpFetchResult(string? Code, string? Problem = null, OtpFix Fix = OtpFix.TryAgain, string? Tool = null)
{
    /// <summary>What the state was at <see cref="OtpFix.TryAgain"/> — for a message and for the log, never for a decision.</summary>
    internal string Outcome { get; init; } = "";

    /// <summary>Never logged or written anywhere — a one-time code isn't worth keeping once it's been typed in.</summary>
    private bool PrintMembers(StringBuilder builder)
    {
        // The record's ToString uses this, so it shows "Code = ***" and none of the other members,
        // not even Problem or Tool.
        builder.Append($"{nameof(Code)} = ***");
        return true;
    }
}

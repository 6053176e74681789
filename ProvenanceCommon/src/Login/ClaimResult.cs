using System.Text;

namespace Provenance.Common.Login;

/// <summary>How a claimed-elsewhere wait ended.</summary>
public sealed record ClaimResult(string? Otp, string? InUse = null, bool OtpCancelled = false)
{
	/// <summary>An OTP is a second-factor secret and must never reach a log, a record or an error.</summary>
	private bool PrintMembers(StringBuilder builder)
	{
		// Nothing else is printed, so InUse and OtpCancelled stay out as well.
		builder.Append("Otp = ***");
		return true;
	}
}

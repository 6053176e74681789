namespace Provenance.Common.Otp;

/// <summary>How logging in to a self-hosted Bitwarden ended; <see cref="Failed"/> when the login itself threw.</summary>
public enum BitwardenLogin { SignedIn, AlreadyLoggedIn, Cancelled, ServerRefused, NoAnswer, NoTool, Failed }

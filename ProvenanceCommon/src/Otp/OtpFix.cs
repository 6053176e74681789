namespace Provenance.Common.Otp;

/// <summary>
/// What the one-time code prompt's button offers when there is no code. <see cref="None"/> offers nothing of its own,
/// so the button fetches again.
/// </summary>
public enum OtpFix { None, TryAgain, TypeInstead, MasterPassword, Install, OpenOnePasswordSettings, OpenGuide }

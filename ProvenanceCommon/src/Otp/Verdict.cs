namespace Provenance.Common.Otp;

/// <summary>
/// Whether a tool's copy may be run: <see cref="NotGenuine"/> is a verdict on the file itself, <see cref="CantCheck"/>
/// this machine's inability to tell.
/// </summary>
internal enum Verdict { Genuine, NotGenuine, CantCheck, TooOld }

namespace Provenance.Common.Otp;

/// <summary>What looking for a tool found: a copy to run, or why there is none.</summary>
public enum FindState { Found, NotInstalled, CantCheck, TooOld }

namespace Provenance.Common.Otp;

/// <summary>How installing a tool's own copy ended.</summary>
public enum ToolInstall { Installed, NotSupported, DownloadFailed, CheckFailed, CantCheck, TooOld }

namespace Provenance.Common.Otp;

/// <summary>What the account screen's tool panel shows; <see cref="Hidden"/> when the source needs no tool.</summary>
public enum ToolView
{
    Hidden, Missing, CantCheck, TooOld, Installing, Ready,
    DownloadFailed, CheckFailed, DownloadCantCheck, DownloadTooOld, NotSupported,
}

/*
 * Names the seven steps that a one-time-code dialog can be in.
 */
namespace Provenance.Wpf.ViewModels.Dialogs;

public enum OtpStep
{
    Typing,
    Fetching,
    WaitingForNextCode,
    Installing,
    Problem,
    NeedsPassword,
    Accepting,
}

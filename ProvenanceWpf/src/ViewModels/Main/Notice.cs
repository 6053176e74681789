namespace Provenance.Wpf.ViewModels.Main;

using System.Windows.Threading;

/// <summary>
/// A one-line notice above the home buttons. The target is where a tap on it goes; a request
/// number ties it to a question that is waiting on an answer, and a notice that stays has no timer.
/// </summary>
public sealed record Notice(string Text, string Icon, NoticeTarget Target, string Sender, int Request, bool Stays)
{
    /// <summary>
    /// Whether a tap on the banner goes anywhere.
    /// </summary>
    public bool Opens => this.Target is not NoticeTarget.None;
}

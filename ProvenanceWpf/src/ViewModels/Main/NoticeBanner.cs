namespace Provenance.Wpf.ViewModels.Main;

using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

/// <summary>
/// The single notice above the home buttons, shown for a while or until the next thing to say.
/// A notice that stays is kept until it is dismissed or replaced.
/// </summary>
public partial class NoticeBanner : ObservableObject
{
    private DispatcherTimer? _timer;

    [ObservableProperty]
    private Notice? _current;

    /// <summary>
    /// Say something to whoever is on Home, replacing what they are looking at. Unless it stays,
    /// the notice goes away after eight seconds.
    /// </summary>
    public void Show(string text, string icon = "mail", NoticeTarget target = NoticeTarget.None, string? sender = null, int request = 0, bool stays = false)
    {
        this.Current = new Notice(text, icon, target, sender, request, stays);
        // The timer is made on the first Show and reused after that. Its tick clears the notice
        // and stops itself, so it fires once per Start.
        if (this._timer is null)
        {
            this._timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(8) };
            this._timer.Tick += (_, _) => { this.Current = null; this._timer?.Stop(); };
        }

        // Stopping before starting gives a new notice the full eight seconds. It also cancels a
        // running countdown when a sticky notice replaces a timed one, which would otherwise clear
        // the sticky notice.
        this._timer.Stop();
        if (!stays)
        {
            this._timer.Start();
        }
    }

    [RelayCommand]
    private void Dismiss() => this.Current = null;

    /// <summary>
    /// Take the notice on screen for another window to carry, clearing the banner.
    /// </summary>
    public Notice? Take()
    {
        Notice? notice = this.Current;
        this.Current = null;
        return notice;
    }

    /// <summary>
    /// Hold the dismiss timer while the pointer is on the notice itself, and start it once it leaves - so
    /// a notice can be read without it going away underneath; a sticky one never has a timer.
    /// </summary>
    public void Hold(bool hold)
    {
        // There is nothing to hold with no timer, no notice, or a sticky notice. Without this
        // check, moving off a sticky notice would start a timer that clears it.
        if (this._timer is null || this.Current is not { Stays: false })
        {
            return;
        }

        if (hold)
        {
            this._timer.Stop();
        }
        else
        {
            this._timer.Start();
        }
    }

    /// <summary>
    /// Clear the notice if it carries a request.
    /// </summary>
    public void DropRequest()
    {
        // Request 0 means the notice carries no request.
        if (this.Current is { Request: not 0 })
        {
            this.Current = null;
        }
    }

    /// <summary>
    /// Remove `notice` if it is still the one on screen. Removes nothing if it has already
    /// gone, or another has taken its place.
    /// </summary>
    public void Drop(Notice notice)
    {
        // Records compare by value, so plain equality would also drop a newer notice with the same
        // fields. Only the same instance counts.
        if (notice is not null && ReferenceEquals(this.Current, notice))
        {
            this.Current = null;
        }
    }

    /// <summary>
    /// Drop a request that is no longer waiting on an answer.
    /// </summary>
    public void DropIfAnswered(Func<int, bool> isWaiting)
    {
        if (this.Current is { Request: not 0 } notice && !isWaiting(notice.Request))
        {
            this.Current = null;
        }
    }
}

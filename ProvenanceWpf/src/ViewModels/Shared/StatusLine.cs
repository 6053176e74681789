using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Provenance.Wpf.ViewModels.Shared;

// A screen's status line: a text, whether it reports an error, and an optional timed erase.
public sealed class StatusLine : ObservableObject
{
    public string Text { get; private set; } = "";
    public bool IsError { get; private set; }

    public void Show(string text)
    {
        Set(text, false);
    }

    public void Fail(string text)
    {
        Set(text, true);
    }

    public void Clear()
    {
        Set("", false);
    }

    /// <summary>Keeps the text but drops the error state.</summary>
    public void Soften()
    {
        Set(Text, false);
    }

    public void Set(string text, bool isError)
    {
        Set(text, isError, null);
    }

    /// <summary>Show the text, erased after `clearAfter` — like Show, but only if nothing
    /// else (a new Show/Fail/Clear) comes first: every new text cancels the pending erase. An
    /// empty text stands the timer down with no restart.</summary>
    public void Show(string text, TimeSpan clearAfter)
    {
        Set(text, false, clearAfter);
    }

    private DispatcherTimer? _timer;

    private void Set(string text, bool isError, TimeSpan? clearAfter)
    {
        // Stopping first means every new text, including one with no delay, cancels a pending
        // erase.
        _timer?.Stop();

        // Compare before assigning so only real changes notify. For example, Soften on a non-error
        // line raises nothing.
        var textChanged = Text != text;
        var errorChanged = IsError != isError;

        Text = text;
        IsError = isError;

        if (textChanged)
            OnPropertyChanged(nameof(Text));
        if (errorChanged)
            OnPropertyChanged(nameof(IsError));

        // An empty text or no delay leaves the timer stopped.
        if (text.Length == 0 || clearAfter is not { } after)
            return;
        // The timer is created once and reused. Its tick calls Clear, which stops it again, so
        // each Start erases at most once.
        if (_timer == null)
        {
            _timer = new DispatcherTimer();
            _timer.Tick += (_, _) => Clear();
        }
        _timer.Interval = after;
        _timer.Start();
    }
}

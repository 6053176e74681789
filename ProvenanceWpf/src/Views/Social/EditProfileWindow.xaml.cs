using Provenance.Wpf.Controls;
using Provenance.Wpf.Services;
using Provenance.Wpf.ViewModels.Social;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace Provenance.Wpf.Views.Social;

/// <summary>The editing window.</summary>
public partial class EditProfileWindow : AppWindow
{
    private readonly EditProfileViewModel _vm;
    /// <summary>
    /// Set only by CloseQuietly, so the next close skips the unsaved-work question.
    /// </summary>
    private bool _closeQuietly;
    /// <summary>
    /// True while a question waits in the dispatcher queue or is showing; further closes are
    /// cancelled and ask nothing.
    /// </summary>
    private bool _asking;
    /// <summary>
    /// True only during the Close that follows a Yes, so OnClosing lets that one close through.
    /// </summary>
    private bool _answered;
    private bool _closed;

    public EditProfileWindow(SocialViewModel social, IDialogs dialogs)
    {
        InitializeComponent();
        DataContext = _vm = new EditProfileViewModel(social, dialogs);
        Closing += OnClosing;
        // Marks the window gone, so a question still queued or showing never closes it a second
        // time.
        Closed += (_, _) => { _closed = true; _vm.Dispose(); };
        Loaded += (_, _) => _vm.Load();
    }

    /// <summary>The model behind this window.</summary>
    internal EditProfileViewModel Editor => _vm;

    /// <summary>Closes without asking about unsaved work.</summary>
    public void CloseQuietly()
    {
        _closeQuietly = true;
        Close();
    }

    private void OnClose(object sender, RoutedEventArgs e) => Close();

    private void OnClosing(object sender, CancelEventArgs e)
    {
        if (_closeQuietly || _answered) return;

        // The app itself going away: ask at once and refuse to close on a No.
        // Awaiting here would stall the whole shutdown.
        if (WindowOwner.AppClosing)
        {
            if (!_vm.ConfirmClose()) e.Cancel = true;
            return;
        }

        // With no edits pending the window closes at once. With work pending
        // the close is cancelled and the question asked afterwards; a No keeps
        // every edit. Another close asking while this one waits is turned
        // back the same way, so one waiting close cannot become a stack of
        // them.
        if (!_vm.HasUnsavedWork) return;
        e.Cancel = true;
        if (_asking) return;
        _asking = true;

        // Later, never from inside this handler: the message box would need a
        // dispatcher pass that cannot run while the close is still being
        // cancelled, so showing it here simply does not happen.
        Dispatcher.BeginInvoke(AskToClose);
    }

    /// <summary>Asks whether to drop the unsaved work, and closes on Yes.</summary>
    private void AskToClose()
    {
        try
        {
            // The window may have closed before the queued question ran.
            if (_closed) return;

            if (!_vm.ConfirmClose()) return;
        }
        finally { _asking = false; }

        // The window may have closed while the message box was open.
        if (_closed) return;

        _answered = true;
        // The flag is reset even if the close is cancelled, so later closes ask again.
        try { Close(); }
        finally { _answered = false; }
    }

    /// <summary>The numeric field accepts digits only.</summary>
    private void OnDigitsOnly(object sender, TextCompositionEventArgs e)
        => e.Handled = !e.Text.All(char.IsAsciiDigit);

    /// <summary>The wheel scrolls the card strip sideways.</summary>
    private void OnCardsWheel(object sender, MouseWheelEventArgs e)
    {
        // Left unhandled when nothing can scroll, so an outer scroller can take the wheel.
        if (CardStrip.ScrollableWidth <= 0) return;

        // Delta is positive when the wheel rolls away, so one notch of 120 moves the strip 120
        // pixels left.
        CardStrip.ScrollToHorizontalOffset(CardStrip.HorizontalOffset - e.Delta);
        e.Handled = true;
    }
}

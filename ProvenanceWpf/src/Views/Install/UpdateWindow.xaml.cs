using System.Windows;
using System.Windows.Controls;

namespace Provenance.Wpf.Views.Install;

/// <summary>
/// Progress of an update, and the only things the person needs to answer.
/// </summary>
public partial class UpdateWindow : Controls.AppWindow
{
    /// <summary>
    /// Raised when the person asks to stop while nothing is being asked.
    /// </summary>
    public event EventHandler? CancelRequested;

    /// <summary>
    /// The answer the person then gives, if any - set asking and cleared answering,
    /// so a click while nothing is being asked isn't remembered for later.
    /// </summary>
    System.Threading.Tasks.TaskCompletionSource<bool>? _answer;

    public UpdateWindow()
    {
        InitializeComponent();
        // Losing the window while it's still asking has to count as an answer,
        // or the flow waits on it forever.
        Closed += (_, _) => _answer?.TrySetResult(false);
    }

    public void ShowChecking()
    {
        Choices.Visibility = Visibility.Collapsed;
        StageText.Text = "Checking for Provenance updates...";
        Bar.Visibility = Visibility.Visible;
        Bar.IsIndeterminate = true;
        DetailText.Text = "";
    }

    /// <summary>
    /// Bar visibility is left unchanged here, and a null version leaves just the prefix.
    /// </summary>
    public void ShowDownload(string? version)
    {
        StageText.Text = "Downloading Provenance " + version;
        Bar.IsIndeterminate = false;
        Bar.Value = 0;
        DetailText.Text = "0%";
    }

    /// <summary>
    /// The bar coerces Value into 0 to 100, but the text shows percent as given, so 42 reads 42%.
    /// </summary>
    public void ShowProgress(int percent)
    {
        Bar.Value = percent;
        DetailText.Text = $"{percent}%";
    }

    public void ShowWaitingToClose()
    {
        TryAgainButton.Visibility = Visibility.Collapsed;
        // No question is open at this stage, so a click on CANCEL raises CancelRequested.
        CloseButton.Content = "CANCEL";
        Choices.Visibility = Visibility.Visible;
        CloseButton.Focus();
        StageText.Text = "Waiting for Provenance to close...";
        Bar.Visibility = Visibility.Visible;
        Bar.IsIndeterminate = true;
        DetailText.Text = "Any other copy of Provenance open is being asked to close first.";
    }

    public void ShowInstalling()
    {
        Choices.Visibility = Visibility.Collapsed;
        StageText.Text = "Installing the update...";
        Bar.IsIndeterminate = true;
        DetailText.Text = "Provenance will restart once the update's installed.";
    }

    /// <summary>
    /// Shows a failure with the same two answers every failure here is given:
    /// try it again, or leave.
    /// </summary>
    public Task<bool> AskTryAgain(string title, string detail, bool canRetry = true)
    {
        StageText.Text = title;
        DetailText.Text = detail;
        Bar.Visibility = Visibility.Collapsed;
        TryAgainButton.Visibility = canRetry ? Visibility.Visible : Visibility.Collapsed;
        CloseButton.Content = "CLOSE";
        // Choices must be visible before the Focus call below, because a collapsed button can't
        // take focus.
        Choices.Visibility = Visibility.Visible;
        (canRetry ? (Control)TryAgainButton : CloseButton).Focus();
        // A second call before an answer replaces the pending source and leaves the earlier task
        // incomplete.
        _answer = new System.Threading.Tasks.TaskCompletionSource<bool>();
        return _answer.Task;
    }

    void OnTryAgain(object sender, RoutedEventArgs e) => Answer(true);

    void OnClose(object sender, RoutedEventArgs e)
    {
        // With no question open, the button asks the flow to stop.
        if (_answer is null) { CancelRequested?.Invoke(this, EventArgs.Empty); return; }
        Answer(false);
    }

    /// <summary>
    /// TrySetResult tolerates a result already set, so a Closed after answering does nothing.
    /// Clearing the field makes the next Close click a cancel request.
    /// </summary>
    void Answer(bool tryAgain)
    {
        Choices.Visibility = Visibility.Collapsed;
        _answer?.TrySetResult(tryAgain);
        _answer = null;
    }
}

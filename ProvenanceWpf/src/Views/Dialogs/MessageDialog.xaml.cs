using System.IO;
using System.Windows;
using DialogResult = System.Windows.Forms.DialogResult;
using TextBox = System.Windows.Controls.TextBox;
using Provenance.Common;
using Provenance.Wpf.Controls;
using Provenance.Wpf.Services;

namespace Provenance.Wpf.Views.Dialogs;

/// <summary>
/// A message box in the app's own style: a notice, or a prompt to confirm (optionally with a choice
/// between two options), with a button that opens the log folder when asked for.
/// </summary>
public partial class MessageDialog : AppWindow
{
    public MessageDialog() => InitializeComponent();

    /// <summary>
    /// A notice, shown with the notice art when it's available. <paramref name="offerLogs"/> shows the
    /// button that opens the log folder.
    /// </summary>
    internal static MessageDialog ForNotice(string title, string body, bool offerLogs = false) =>
        Create(title, body, notice: true, offerLogs);

    /// <summary>The <see cref="Choose"/> answer: 0 for the first option, 1 for the second, or null if cancelled</summary>
    internal static int? Choose(Window? owner, string title, string body, string ok, string first, string second, ConfirmStyle style)
    {
        var dlg = ForConfirm(title, body, ok, style, choiceA: first, choiceB: second);
        // The first option starts checked, so the answer is 0 unless the second was picked;
        // closing by the title bar gives null.
        return dlg.ShowDialogOver(owner) != true ? null : dlg.ChoiceB.IsChecked == true ? 1 : 0;
    }

    /// <summary>
    /// A prompt with <paramref name="ok"/> and a cancel button (labelled <paramref name="cancelLabel"/> when
    /// given). Any style but the normal one makes cancel the default; a destructive one shows the OK button in
    /// red. <paramref name="choiceA"/>/<paramref name="choiceB"/> add two radio buttons to choose between.
    /// </summary>
    internal static MessageDialog ForConfirm(string title, string body, string ok, ConfirmStyle style = ConfirmStyle.Normal, string? cancelLabel = null,
        string? choiceA = null, string? choiceB = null)
    {
        // Only a destructive prompt shows the notice art.
        var dlg = Create(title, body, notice: style == ConfirmStyle.Destructive, offerLogs: false);
        dlg.CancelButton.Visibility = Visibility.Visible;
        if (cancelLabel is not null) dlg.CancelButton.Content = cancelLabel;
        dlg.OkButton.Content = ok;
        // The layout makes OK the cancel button too, so Escape closes a notice; a prompt hands
        // Escape to Cancel.
        dlg.OkButton.IsCancel = false;
        dlg.CancelButton.IsCancel = true;

        // Any style but the normal one moves Enter and the first focus to Cancel, so a keypress
        // can't confirm by accident.
        if (style != ConfirmStyle.Normal)
        {
            dlg.OkButton.IsDefault = false;
            dlg.CancelButton.IsDefault = true;
            dlg.Loaded += (_, _) => dlg.CancelButton.Focus();
        }

        if (style == ConfirmStyle.Destructive) dlg.OkButton.SetResourceReference(StyleProperty, "RedButton");
        // Cancel takes this style when the prompt is destructive or relabelled.
        if (style == ConfirmStyle.Destructive || cancelLabel is not null) dlg.CancelButton.SetResourceReference(StyleProperty, "PolButton");

        // Both labels are needed; with only one, no choices are shown.
        if (choiceA is not null && choiceB is not null)
        {
            dlg.ChoiceA.Content = choiceA;
            dlg.ChoiceB.Content = choiceB;
            dlg.Choices.Visibility = Visibility.Visible;
        }
        return dlg;
    }

    /// <summary>Builds the dialog; <paramref name="offerLogs"/> keeps the button that opens the log folder</summary>
    private static MessageDialog Create(string title, string body, bool notice, bool offerLogs = false)
    {
        var dlg = new MessageDialog();
        dlg.TitleText.Text = title;
        dlg.BodyText.Text = body;
        if (!offerLogs) dlg.LogsButton.Visibility = Visibility.Collapsed;

        // Without the notice art the kind icon stays.
        if (notice && SvgIcons.Notice is { } source)
        {
            dlg.AssetNotice.Source = source;
            dlg.AssetNotice.Visibility = Visibility.Visible;
            dlg.KindIcon.Visibility = Visibility.Collapsed;
        }
        return dlg;
    }

    /// <summary>
    /// True only when the notice art was found and shown.
    /// </summary>
    internal bool ShowsNotice => AssetNotice.Visibility == Visibility.Visible;

    private void OnOk(object sender, RoutedEventArgs e) => DialogResult = true;
    private void OnCancel(object sender, RoutedEventArgs e) => DialogResult = false;

    private void OnOpenLogs(object sender, RoutedEventArgs e)
    {
        var folder = AppPaths.Logs;
        // Does nothing when the log folder doesn't exist.
        if (Directory.Exists(folder)) Explorer.ShowFolder(folder);
    }
}

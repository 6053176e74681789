/*
 * Collects one line of input in a modal dialog, as trimmed plain text or as a password. Prompt and
 * ForSecret set up the same layout by showing one of its two boxes and installing a check. OnOk
 * runs that check on the current value, closing with success only when it returns null and
 * otherwise showing its message until the user types again.
 */
using System.Windows;
using System.Windows.Input;
using TextBox = System.Windows.Controls.TextBox;
using Provenance.Wpf.Controls;

namespace Provenance.Wpf.Views.Dialogs;

/// <summary>
/// A one-line prompt for a name, or for a password.
/// Usage: <code>var name = InputDialog.Prompt(this, "New backup", "Name:");</code>.
/// </summary>
public partial class InputDialog : AppWindow
{
    private bool _secret;
    /// <summary>
    /// Returns null when the value is acceptable, or the message to show; the default accepts
    /// everything.
    /// </summary>
    private Func<string, string?> _check = _ => null;

    /// <summary>
    /// Reads whichever box is showing; a password is not trimmed, unlike plain text.
    /// </summary>
    private string Value => _secret ? SecretBox.Password : InputBox.Text.Trim();

    internal InputDialog() => InitializeComponent();

    public static string? Prompt(Window owner, string title, string prompt, string initialValue = "", int maxLength = 64,
        bool allowEmpty = false, Func<string, string?>? validate = null)
    {
        var dlg = new InputDialog { Title = title };
        dlg.PromptText.Text = prompt;
        dlg.InputBox.MaxLength = maxLength;
        dlg.InputBox.Text = initialValue;
        // Empty text is rejected before validate runs unless allowEmpty is set; for example "  "
        // trims to "" and gets "Type something first."
        dlg._check = t => string.IsNullOrEmpty(t) && !allowEmpty ? "Type something first." : validate?.Invoke(t);
        dlg.InputBox.TextChanged += (_, _) => dlg.ErrorText.Visibility = Visibility.Collapsed;
        dlg.Loaded += (_, _) => { dlg.InputBox.Focus(); dlg.InputBox.SelectAll(); };
        return dlg.ShowDialogOver(owner) == true ? dlg.InputBox.Text.Trim() : null;
    }

    /// <summary>Shows a dialog that returns a password (never a string typed into a plain box)</summary>
    public static string? PromptSecret(Window owner, string title, string prompt, int maxLength = 64,
        Func<string, string?>? validate = null)
    {
        var dlg = ForSecret(title, prompt, maxLength, validate);
        // The finally clears the box after Password has been read into the returned string.
        try { return dlg.ShowDialogOver(owner) == true ? dlg.SecretBox.Password : null; }
        finally { dlg.SecretBox.Clear(); }
    }

    internal static InputDialog ForSecret(string title, string prompt, int maxLength, Func<string, string?>? validate)
    {
        var dlg = new InputDialog { Title = title, _secret = true };
        dlg.PromptText.Text = prompt;
        dlg.InputBox.Visibility = Visibility.Collapsed;
        dlg.SecretBox.Visibility = Visibility.Visible;
        dlg.SecretBox.MaxLength = maxLength;
        MaterialDesignThemes.Wpf.PasswordBoxAssist.SetIsPasswordRevealed(dlg.SecretBox, false);
        // No empty check here, so an empty password passes unless validate rejects it.
        dlg._check = t => validate?.Invoke(t);
        dlg.SecretBox.PasswordChanged += (_, _) => dlg.ErrorText.Visibility = Visibility.Collapsed;
        dlg.Loaded += (_, _) => dlg.SecretBox.Focus();
        return dlg;
    }

    private void OnOk(object sender, RoutedEventArgs e)
    {
        if (_check(Value) is { } problem)
        {
            ErrorText.Text = problem;
            ErrorText.Visibility = Visibility.Visible;
            return;
        }

        DialogResult = true;
    }

    private void OnCancel(object sender, RoutedEventArgs e) => DialogResult = false;

    /// <summary>
    /// Escape cancels straight from the input box and is marked handled.
    /// </summary>
    private void OnInputKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape) return;
        e.Handled = true;
        OnCancel(sender, e);
    }
}

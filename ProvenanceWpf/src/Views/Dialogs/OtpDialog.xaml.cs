using System;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using MaterialDesignThemes.Wpf;
using Provenance.Wpf.Controls;
using Provenance.Wpf.ViewModels.Dialogs;

namespace Provenance.Wpf.Views.Dialogs;

/// <summary>
///   The one-time-code prompt. Workflow state lives in
///   <see cref="OtpPromptViewModel" />; this code-behind wires the view to it.
/// </summary>
public partial class OtpDialog : AppWindow
{
    internal OtpPromptViewModel Prompt { get; }

    /// <summary>
    ///   The six per-digit boxes, in order.
    /// </summary>
    private readonly TextBox[] _boxes = new TextBox[6];

    internal OtpDialog(string source, string item, string account, string reuseKey, string squareEnixId)
    {
        InitializeComponent();

        Prompt = new OtpPromptViewModel(source, item, account, reuseKey, squareEnixId, () => IsVisible);
        DataContext = Prompt;

        // ---- Wire the view model's reactions to its live surfaces ----
        Prompt.Fill        += digits => Fill(digits, 0);
        Prompt.FocusMaster += () => MasterBox.Focus();
        Prompt.ClearBoxes  += () => { foreach (TextBox box in _boxes) box.Text = ""; };
        Prompt.FocusFirstBox += () => _boxes[0].Focus();
        Prompt.FocusEmptyBox += () => (_boxes.FirstOrDefault(b => b.Text.Length == 0) ?? _boxes[0]).Focus();
        Prompt.Finished      += _ => DialogResult = true;

        // ---- The per-digit boxes ----
        for (int index = 0; index < _boxes.Length; index++)
        {
            TextBox box = new()
            {
                Width = 42, Height = 52, Margin = new Thickness(3, 0, 3, 0),
                MaxLength = 1, FontSize = 24,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment   = VerticalAlignment.Center,
                Padding = new Thickness(0),
                Style = (Style)FindResource("OutlinedField"),
                Tag = index
            };
            TextFieldAssist.SetCharacterCounterVisibility(box, Visibility.Collapsed);
            AutomationProperties.SetName(box, $"Digit {index + 1} of 6");
            box.PreviewTextInput += OnDigitInput;
            box.PreviewKeyDown += OnDigitKey;
            box.GotKeyboardFocus += (_, _) => box.SelectAll();
            box.TextChanged += (_, _) => Prompt.ClearError();
            DataObject.AddPastingHandler(box, (_, e) =>
            {
                // Stops the default paste, which would drop the whole clipboard text into a
                // one-character box.
                e.CancelCommand();
                if (e.DataObject.GetDataPresent(DataFormats.UnicodeText))
                {
                    string text = (string)e.DataObject.GetData(DataFormats.UnicodeText);
                    // Exactly six digits fill from the first box and so can auto-submit; anything
                    // else fills from this box onward, e.g. "12" pasted into box 3 fills boxes 3
                    // and 4.
                    Fill(text, text.Count(char.IsAsciiDigit) == 6 ? 0 : (int)box.Tag);
                }
            });
            _boxes[index] = box;
            Digits.Children.Add(box);
        }

        // ---- First focus and start: once shown ----
        Loaded += (_, _) =>
        {
            _boxes[0].Focus();
            Prompt.Start();
        };
        Closing += (_, _) => Prompt.Close();
    }

    /// <summary>
    ///   Shows the prompt over <paramref name="owner" /> and waits. Returns the code,
    ///   or <c>null</c> when the dialog does not end with success.
    /// </summary>
    /// <param name="source">Service the code is for.</param>
    /// <param name="item">The item's name; empty = unset.</param>
    /// <param name="reuseKey">A key already chosen; empty = unset.</param>
    /// <param name="squareEnixId">A Square Enix ID already chosen; empty = unset.</param>
    /// <param name="account">The account's name; empty = unset.</param>
    public static string? Ask(Window owner, string source = "", string item = "", string reuseKey = "", string squareEnixId = "", string account = "")
    {
        OtpDialog dialog = new(source, item, account, reuseKey, squareEnixId);
        // The result comes from the view model, not from the boxes.
        return dialog.ShowDialogOver(owner) != true ? null : dialog.Prompt.Code;
    }

    /// <summary>The six boxes' text, in order.</summary>
    private string Code => string.Concat(_boxes.Select(b => b.Text));

    /// <summary>The digits of <paramref name="text" /> that fit from position <paramref name="from" />.</summary>
    internal static string DigitsFor(string text, int from) =>
        new(text.Where(char.IsAsciiDigit).Take(Math.Max(0, 6 - from)).ToArray());

    private void Fill(string text, int from)
    {
        // Keeps only ASCII digits, capped at the boxes left: "12-34" from box 4 gives "12".
        string digits = DigitsFor(text, from);
        for (int index = 0; index < digits.Length; index++)
            _boxes[from + index].Text = digits[index].ToString();
        // Clamped so a full fill keeps focus on the last box instead of indexing past it.
        int focus = Math.Min(from + digits.Length, _boxes.Length - 1);
        _boxes[focus].Focus();
        // Any fill that yields no digits shows this message, whatever the fill's source.
        if (digits.Length == 0) Prompt.ShowError("There's no code on the clipboard.");
        else Prompt.ClearError();
        // Auto-submits only when a fill from the first box supplies all six digits.
        if (from == 0 && digits.Length == _boxes.Length)
            Prompt.SubmitAsync(Code);   // send the pasted code, so they don't have to press send
    }

    private void OnDigitInput(object sender, TextCompositionEventArgs e)
    {
        // Marked handled before the checks, so non-digit input is swallowed too. A digit replaces
        // the box's text rather than appending to it.
        e.Handled = true;
        if (sender is not TextBox box || e.Text.Length == 0 || !char.IsAsciiDigit(e.Text[0])) return;
        int index = (int)box.Tag;
        box.Text = e.Text[0..1];
        if (index < _boxes.Length - 1) _boxes[index + 1].Focus();
    }

    private void OnDigitKey(object sender, KeyEventArgs e)
    {
        if (sender is not TextBox box) return;
        int index = (int)box.Tag;
        switch (e.Key)
        {
            case Key.Back:
                e.Handled = true;
                // Backspace in an empty box clears the previous box and moves there.
                if (box.Text.Length > 0) box.Text = "";
                else if (index > 0) { _boxes[index - 1].Text = ""; _boxes[index - 1].Focus(); }
                break;
            case Key.Delete:
                e.Handled = true;
                box.Text = "";
                break;
            // At either end these keys fall through to the box's default handling.
            case Key.Left when index > 0:
                e.Handled = true; _boxes[index - 1].Focus();
                break;
            case Key.Right when index < _boxes.Length - 1:
                e.Handled = true; _boxes[index + 1].Focus();
                break;
            // Submits whatever the boxes hold, even if fewer than six digits.
            case Key.Enter:
                e.Handled = true;
                Prompt.SubmitAsync(Code);
                break;
        }
    }

    private void OnRetry(object sender, RoutedEventArgs e) => Prompt.Retry();

    private void OnUnlock(object sender, RoutedEventArgs e)
    {
        string password = MasterBox.Password;
        // The box is emptied before unlocking, so the password never stays in it, whatever the
        // unlock does.
        MasterBox.Clear();
        Prompt.Unlock(password);
    }

    private void OnMasterKey(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        e.Handled = true;
        OnUnlock(sender, e);
    }

    private void OnOk(object sender, RoutedEventArgs e) => Prompt.SubmitAsync(Code);

    private void OnCancel(object sender, RoutedEventArgs e) => DialogResult = false;

    private void OnPaste(object sender, RoutedEventArgs e)
    {
        // Cleared first so a short paste leaves no stale digits.
        foreach (TextBox box in _boxes) box.Text = "";
        string data = "";
        // A clipboard failure leaves the data empty, so the fill reports that no code is on the
        // clipboard.
        try { if (Clipboard.ContainsText()) data = Clipboard.GetText(); } catch { /* nothing to paste */ }
        Fill(data, 0);
    }
}

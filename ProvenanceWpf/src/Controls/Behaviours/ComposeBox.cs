using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using Provenance.Common.Social;

namespace Provenance.Wpf.Controls.Behaviours;

/// <summary>
/// A compose box where Enter runs the Send command. In a box whose rules allow
/// more than one line, Shift+Enter is a newline instead.
///
/// What may be typed is the <see cref="ComposeRules"/> the view supplies: typed
/// and pasted text is filtered by them and cut to the room that is left.
/// </summary>
public static class ComposeBox
{
    public static readonly DependencyProperty SendProperty =
        DependencyProperty.RegisterAttached("Send", typeof(ICommand), typeof(ComposeBox), new PropertyMetadata(null, OnChanged));

    public static ICommand? GetSend(DependencyObject d) => (ICommand?)d.GetValue(SendProperty);
    public static void SetSend(DependencyObject d, ICommand? value) => d.SetValue(SendProperty, value);

    /// <summary>
    /// What may be typed in this box. Null leaves the input alone.
    /// </summary>
    public static readonly DependencyProperty RulesProperty =
        DependencyProperty.RegisterAttached("Rules", typeof(ComposeRules), typeof(ComposeBox), new PropertyMetadata(null, OnChanged));

    public static ComposeRules? GetRules(DependencyObject d) => (ComposeRules?)d.GetValue(RulesProperty);
    public static void SetRules(DependencyObject d, ComposeRules? value) => d.SetValue(RulesProperty, value);

    /// <summary>
    /// Send and Rules share this handler. Removing before adding keeps each handler attached once,
    /// however often either property is set. The handlers stay attached after both properties are
    /// cleared.
    /// </summary>
    private static void OnChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not TextBox box) return;
        box.PreviewKeyDown -= OnKey;
        box.PreviewTextInput -= OnInput;
        DataObject.RemovePastingHandler(box, OnPaste);
        box.PreviewKeyDown += OnKey;
        box.PreviewTextInput += OnInput;
        DataObject.AddPastingHandler(box, OnPaste);
    }

    private static void OnKey(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || sender is not TextBox box) return;
        var rules = GetRules(box);
        // A null Rules counts as single-line, so Shift+Enter sends as well. Otherwise Shift+Enter
        // goes through to the box.
        if (rules is { SingleLine: false } && (Keyboard.Modifiers & ModifierKeys.Shift) != 0) return; // newline

        // Enter is consumed even when there is no command or it cannot run, so plain Enter never
        // inserts a newline.
        e.Handled = true;
        if (GetSend(box) is { } send && send.CanExecute(null)) send.Execute(null);
    }

    /// <summary>
    /// The box with what is about to replace it taken out, which is what the
    /// limit has to be counted against: selecting characters over a long limit
    /// and typing one back must be legal, and counting the selection too would
    /// refuse it.
    /// </summary>
    private static string WithoutSelection(TextBox box) =>
        box.Text.Remove(box.SelectionStart, box.SelectionLength);

    private static void OnInput(object sender, TextCompositionEventArgs e)
    {
        if (sender is not TextBox box || GetRules(box) is not { } rules) return;

        // What survives the filter, then what of that fits the remaining room.
        // It goes in if any of it is left or the filter changed it; typing that
        // is nothing but refused stays refused.
        var filtered = rules.Filtered(e.Text);
        var kept = rules.Fit(WithoutSelection(box), filtered);
        // Text the rules leave untouched is typed normally.
        if (kept == e.Text) return;

        e.Handled = true;
        // When only room was lacking and none of the text fits, the keystroke is dropped and the
        // selection stays. When the filter changed the text, even an empty result replaces the
        // selection.
        if (kept.Length > 0 || filtered != e.Text) Put(box, kept);
    }

    private static void OnPaste(object sender, DataObjectPastingEventArgs e)
    {
        if (sender is not TextBox box || GetRules(box) is not { } rules) return;
        // A paste with no Unicode text is left to the box.
        if (e.SourceDataObject.GetData(DataFormats.UnicodeText) is not string text) return;

        // The paste goes through the same filter as typing, flattened first in
        // a single-line box. What does not fit is cut off.
        var kept = rules.Fit(WithoutSelection(box), rules.Filtered(rules.SingleLine ? ComposeRules.Flatten(text) : text));
        // This compares against the raw clipboard text, so a flattened or cut paste is always
        // redone here.
        if (kept == text) return;

        // The box's own paste is cancelled so the kept text is not inserted twice.
        e.CancelCommand();
        Put(box, kept);
    }

    // Replaces the selection and puts the caret after what went in.
    private static void Put(TextBox box, string text)
    {
        // Setting SelectedText leaves the new text selected; moving the caret to its end clears
        // that selection.
        box.SelectedText = text;
        box.CaretIndex = box.SelectionStart + box.SelectionLength;
    }
}

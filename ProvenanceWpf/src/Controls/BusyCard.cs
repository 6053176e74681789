using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace Provenance.Wpf.Controls;

/// <summary>
/// The card shown over a busy window — its own type, so the cover can
/// build it anywhere.
/// </summary>
public partial class BusyCard : UserControl
{
    public BusyCard()
    {
        InitializeComponent();
    }

    /// <summary>
    /// The text shown on the card.
    /// </summary>
    public static readonly DependencyProperty TextProperty =
        DependencyProperty.Register(nameof(Text), typeof(string), typeof(BusyCard), new PropertyMetadata(""));

    public string Text
    {
        get => (string)GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }
}

/// <summary>
/// The busy cover — a card placed in the adorner layer of each covered
/// window while a background operation runs, with the window's content
/// disabled and its keys swallowed so it cannot be driven underfoot.
/// </summary>
internal static class BusyCover
{
    /// <summary>
    /// Each covered window's cover, keyed weakly so a window that is gone
    /// releases its entry.
    /// </summary>
    private static readonly ConditionalWeakTable<Window, Held> Covers = new();

    /// <summary>
    /// A class handler cannot be unregistered, so it is registered once. Later Install calls only
    /// swap the predicate.
    /// </summary>
    private static bool _installed;

    /// <summary>
    /// Covers nothing until Install supplies a predicate.
    /// </summary>
    private static Func<Window, bool> _covered = _ => false;

    /// <summary>
    /// Sets the predicate choosing which windows get covered, and hooks
    /// window loading once.
    /// </summary>
    public static void Install(Func<Window, bool> covered)
    {
        // Replaced before the early return, so a repeat Install changes which windows later Set
        // calls and loads cover.
        _covered = covered;
        if (_installed) return;
        _installed = true;
        EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent,
            new RoutedEventHandler(OnLoaded));
    }

    /// <summary>
    /// Cover every covered window with the text, or uncover them all
    /// with null.
    /// </summary>
    public static void Set(string? text)
    {
        // Stored even when there is no Application, so windows loading later still see the current
        // text.
        _text = text;
        if (Application.Current == null) return;
        // Only windows matching the predicate now are visited. A covered window that stops
        // matching is not uncovered by Set(null).
        foreach (Window w in Application.Current.Windows.OfType<Window>().Where(_covered))
        {
            if (text == null)
            {
                Remove(w);
            }
            else
            {
                Put(w, text);
            }
        }
    }

    // The current cover text — a window loaded while the cover is up is
    // covered as well.

    private static string? _text;

    private static void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Only while the cover is up — the live text, as of the load.
        if (_text is { } text && sender is Window w && _covered(w))
        {
            Put(w, text);
        }
    }

    /// <summary>
    /// An already covered window only gets new text, never a second card or a second key handler.
    /// </summary>
    private static void Put(Window w, string text)
    {
        if (Covers.TryGetValue(w, out Held? held))
        {
            held.Adorner.Text = text;
            return;
        }
        // A window whose content is not a UIElement, or has no adorner layer, is left uncovered
        // with no record. Set(null) then has nothing to undo.
        if (w.Content is not UIElement root ||
            AdornerLayer.GetAdornerLayer(root) is not { } layer)
        {
            return;
        }
        var adorner = new CardAdorner(root, text);
        layer.Add(adorner);
        Covers.Add(w, new Held(adorner, root, root.IsEnabled));
        // The enabled state is recorded before disabling, so removal
        // restores what was there.
        root.IsEnabled = false;
        // The disabled root stops mouse input into the content. The window-level preview handler
        // also swallows keys the window itself would react to.
        w.PreviewKeyDown += Swallow;
    }

    /// <summary>
    /// Hosts a <see cref="BusyCard"/> over the covered window's content.
    /// </summary>
    private sealed class CardAdorner : Adorner
    {
        private readonly BusyCard _card;

        public CardAdorner(UIElement adorned, string text) : base(adorned)
        {
            _card = new BusyCard { Text = text };
            AddVisualChild(_card);
        }

        public string Text
        {
            set => _card.Text = value;
        }

        protected override int VisualChildrenCount => 1;

        protected override Visual GetVisualChild(int index) => _card;

        /// <summary>
        /// Reporting the whole constraint makes the card span the adorned content.
        /// </summary>
        protected override Size MeasureOverride(Size constraint)
        {
            _card.Measure(constraint);
            return constraint;
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            _card.Arrange(new Rect(finalSize));
            return finalSize;
        }
    }

    private sealed class Held(CardAdorner adorner, UIElement root, bool wasEnabled)
    {
        public CardAdorner Adorner { get; } = adorner;

        /// <summary>
        /// The root the cover disabled.
        /// </summary>
        public UIElement Root { get; } = root;

        /// <summary>
        /// The root's enabled state before the cover — an element disabled
        /// by something else stays disabled past the cover.
        /// </summary>
        public bool WasEnabled { get; } = wasEnabled;
    }

    /// <summary>
    /// Unhooked in the reverse order of Put. The enabled state is restored to what was recorded,
    /// not simply set to true. If the adorner layer is gone, the card removal is skipped.
    /// </summary>
    private static void Remove(Window w)
    {
        if (!Covers.TryGetValue(w, out Held? held)) return;
        Covers.Remove(w);
        w.PreviewKeyDown -= Swallow;
        AdornerLayer.GetAdornerLayer(held.Root)?.Remove(held.Adorner);
        held.Root.IsEnabled = held.WasEnabled;
    }

    private static void Swallow(object sender, KeyEventArgs e) => e.Handled = true;
}

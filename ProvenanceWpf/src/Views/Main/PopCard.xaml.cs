using System.Windows;
using System.Windows.Controls;
using System.Windows.Automation.Peers;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Provenance.Wpf.Controls.Behaviours;

namespace Provenance.Wpf.Views.Main;

/// <summary>
/// The speech bubble that pops up at the corner when you do something.
/// It's a couple of lines, and it fades and rises in and out.
/// </summary>
public partial class PopCard : UserControl
{
    /// <summary>
    /// The hidden pose sits this many units lower, so showing moves Y from 10 to 0 and hiding moves
    /// it from 0 back to 10.
    /// </summary>
    const double Rise = 10;

    public static readonly DependencyProperty ShownProperty = DependencyProperty.Register(nameof(Shown), typeof(bool), typeof(PopCard), new PropertyMetadata(false, (d, e) => ((PopCard)d).Pop((bool)e.NewValue)));
    /// <summary>
    /// WPF runs this callback only when Text actually changes, so the same message set twice is
    /// announced once.
    /// </summary>
    public static readonly DependencyProperty TextProperty = DependencyProperty.Register(nameof(Text), typeof(string), typeof(PopCard), new PropertyMetadata("", (d, e) => ((PopCard)d).Say((string)e.NewValue)));
    public static readonly DependencyProperty IsErrorProperty = DependencyProperty.Register(nameof(IsError), typeof(bool), typeof(PopCard), new PropertyMetadata(false));

    public PopCard() => InitializeComponent();

    public bool Shown { get => (bool)GetValue(ShownProperty); set => SetValue(ShownProperty, value); }
    public string Text { get => (string)GetValue(TextProperty); set => SetValue(TextProperty, value); }
    public bool IsError { get => (bool)GetValue(IsErrorProperty); set => SetValue(IsErrorProperty, value); }

    void Say(string? text)
    {
        // Null or empty keeps the previous wording on the label and announces nothing.
        if (string.IsNullOrEmpty(text)) return;
        Label.Text = text;
        Tell();
    }

    bool _telling;

    /// <summary>
    /// Tells a screen reader about whatever the bubble says now, by raising a
    /// live region change on the text rather than moving focus.
    /// </summary>
    void Tell()
    {
        // Changes made before the queued call runs collapse into one announcement of the label as
        // it reads then.
        if (_telling) return;
        _telling = true;
        Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, () =>
        {
            // This is cleared before the checks so that a dropped announcement doesn't block the
            // next one.
            _telling = false;
            if (!IsVisible || !Shown || !AutomationPeer.ListenerExists(AutomationEvents.LiveRegionChanged)) return;
            UIElementAutomationPeer.CreatePeerForElement(Label)?.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
            Announce.Told?.Invoke(Label);
        });
    }

    static readonly TimeSpan Time = TimeSpan.FromMilliseconds(200);

    void Pop(bool shown)
    {
        if (!SystemParameters.ClientAreaAnimation)
        {
            Visibility = shown ? Visibility.Visible : Visibility.Collapsed;
            if (shown) Tell();
            return;
        }
        var xform = (TranslateTransform)Card.RenderTransform;
        bool hidden = Visibility != Visibility.Visible;
        var ease = new CubicEase { EasingMode = shown ? EasingMode.EaseOut : EasingMode.EaseIn };
        var fade = new DoubleAnimation(shown ? 1 : 0, Time) { EasingFunction = ease };
        var rise = new DoubleAnimation(shown ? 0 : Rise, Time) { EasingFunction = ease };
        if (shown)
        {
            // Start from the hidden pose only when it's actually hidden; a card
            // still on screen settles from wherever it is.
            if (hidden)
            {
                fade.From = 0;
                rise.From = Rise;
            }
            Visibility = Visibility.Visible;
            Tell();
        }
        else
        {
            // Already hidden: nothing to fade out.
            if (hidden) return;
            // Shown is checked again because a show arriving during the fade-out must not end
            // collapsed.
            fade.Completed += (_, _) => { if (!Shown) Visibility = Visibility.Collapsed; };
        }
        // Starting an animation replaces one already running, so a reversal mid-fade carries on
        // from the current value.
        Card.BeginAnimation(OpacityProperty, fade);
        xform.BeginAnimation(TranslateTransform.YProperty, rise);
    }
}

using System;
using System.Windows;
using System.Windows.Threading;
using System.Windows.Automation;
using System.Windows.Automation.Peers;

namespace Provenance.Wpf.Controls.Behaviours;

/// <summary>
/// Makes an element announce itself to a screen reader when it is shown.
/// While the behaviour is on, the element is a polite live region.
/// </summary>
public static class Announce
{
    /// <summary>
    /// Turning this on makes the element a polite live region that announces on every show. Turning
    /// it off removes both the handler and the live setting.
    /// </summary>
    public static readonly DependencyProperty WhenShownProperty =
        DependencyProperty.RegisterAttached("WhenShown", typeof(bool), typeof(Announce),
            new PropertyMetadata(false, OnChanged));

    public static bool GetWhenShown(DependencyObject d) => (bool)d.GetValue(WhenShownProperty);
    public static void SetWhenShown(DependencyObject d, bool value) => d.SetValue(WhenShownProperty, value);

    /// <summary>
    /// Announce once, the first time the element appears, instead of on every
    /// show.
    /// </summary>
    public static readonly DependencyProperty OnceProperty =
        DependencyProperty.RegisterAttached("Once", typeof(bool), typeof(Announce),
            new PropertyMetadata(false, OnOnceChanged));

    public static bool GetOnce(DependencyObject d) => (bool)d.GetValue(OnceProperty);
    public static void SetOnce(DependencyObject d, bool value) => d.SetValue(OnceProperty, value);

    // The handler still waiting for the first show, kept so it can be removed when Once changes.
    private static readonly DependencyProperty PendingOnceProperty =
        DependencyProperty.RegisterAttached("PendingOnce", typeof(DependencyPropertyChangedEventHandler), typeof(Announce),
            new PropertyMetadata(null));

    /// <summary>
    /// Announces at once if the element is already visible. Otherwise it waits for the first time
    /// the element becomes visible and announces only then.
    /// </summary>
    private static void OnOnceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not UIElement element) return;
        if (element.GetValue(PendingOnceProperty) is DependencyPropertyChangedEventHandler pending)
        {
            element.IsVisibleChanged -= pending;
            element.ClearValue(PendingOnceProperty);
        }
        if (e.NewValue is not bool once || !once)
        {
            element.ClearValue(AutomationProperties.LiveSettingProperty);
            return;
        }

        AutomationProperties.SetLiveSetting(element, AutomationLiveSetting.Polite);
        if (element.IsVisible) { Raise(element); return; }

        // Declared before it is assigned so the handler can refer to itself and unsubscribe.
        DependencyPropertyChangedEventHandler? first = null;
        first = (_, args) =>
        {
            if (args.NewValue is not bool shown || !shown) return;
            // Unsubscribing before raising keeps later shows from announcing again.
            element.IsVisibleChanged -= first;
            Raise(element);
        };
        element.IsVisibleChanged += first;
        element.SetValue(PendingOnceProperty, first);
    }

    private static void OnChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not UIElement element) return;
        // Always unsubscribe first, so setting the value again does not subscribe twice.
        element.IsVisibleChanged -= OnVisibleChanged;
        if (e.NewValue is not bool on || !on)
        {
            element.ClearValue(AutomationProperties.LiveSettingProperty);
            return;
        }
        AutomationProperties.SetLiveSetting(element, AutomationLiveSetting.Polite);
        element.IsVisibleChanged += OnVisibleChanged;
    }

    private static void OnVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Only the change to visible announces; hiding says nothing.
        if (e.NewValue is bool shown && shown && sender is UIElement element) Raise(element);
    }

    /// <summary>
    /// Raise a live region change through the element's automation peer once
    /// the dispatcher is idle, if the element is still visible and something
    /// is listening.
    /// </summary>
    public static void Raise(UIElement element)
    {
        // ContextIdle is below layout and render priority, so the announcement reads the element
        // after it has been laid out.
        element.Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, new Action(() =>
        {
            // When no automation client is listening, no peer is created.
            if (!element.IsVisible || !AutomationPeer.ListenerExists(AutomationEvents.LiveRegionChanged)) return;
            UIElementAutomationPeer.CreatePeerForElement(element)?.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
            // Reached only when the event was actually raised.
            Told?.Invoke(element);
        }));
    }

    // Invoked after each announcement has been raised.
    internal static Action<UIElement>? Told;
}

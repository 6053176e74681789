using System;
using System.Collections.Specialized;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace Provenance.Wpf.Controls.Behaviours;

/// <summary>
/// Keeps a scroll region on its newest content while it grows.
///
/// When items are added, or the source is reset, the region scrolls to the end
/// if the reader is already at (or near) the end, or if <see cref="PinProperty"/>
/// says so for that change. A reader who has scrolled up to read keeps their place.
/// The scroll is deferred to a background dispatcher pass, so it measures the
/// content after layout has taken the change in.
/// </summary>
public static class FollowEnd
{
    // How close to the end, in pixels, still counts as being at it.
    private const double Slack = 24;

    /// <summary>
    /// Only a ScrollViewer follows; on other elements the value is stored and ignored.
    /// </summary>
    public static readonly DependencyProperty SourceProperty =
        DependencyProperty.RegisterAttached(
            "Source", typeof(INotifyCollectionChanged), typeof(FollowEnd),
            new PropertyMetadata(null, OnSourceChanged));

    public static INotifyCollectionChanged? GetSource(DependencyObject d) =>
        (INotifyCollectionChanged?)d.GetValue(SourceProperty);

    public static void SetSource(DependencyObject d, INotifyCollectionChanged? value) =>
        d.SetValue(SourceProperty, value);

    /// <summary>
    /// Decides, per change, whether to scroll to the end even when the reader
    /// is not there.
    /// </summary>
    public static readonly DependencyProperty PinProperty =
        DependencyProperty.RegisterAttached("Pin", typeof(Func<NotifyCollectionChangedEventArgs, bool>), typeof(FollowEnd));

    public static Func<NotifyCollectionChangedEventArgs, bool>? GetPin(DependencyObject d) =>
        (Func<NotifyCollectionChangedEventArgs, bool>?)d.GetValue(PinProperty);

    public static void SetPin(DependencyObject d, Func<NotifyCollectionChangedEventArgs, bool>? value) =>
        d.SetValue(PinProperty, value);

    // Whether the reader is already at the end, which is what makes the scroll a
    // follow and not a jump.
    public static bool AtEnd(ScrollViewer scroll) =>
        scroll.VerticalOffset >= scroll.ScrollableHeight - Slack;

    /// <summary>
    /// There is one follower per scroll region, and it is dropped with the region because the table
    /// holds the region weakly.
    /// </summary>
    private static readonly ConditionalWeakTable<ScrollViewer, Follower> Followers = new();

    private static void OnSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not ScrollViewer scroll) return;

        // The existing follower is reused, so changing the source switches it rather than adding
        // listeners.
        Followers.GetValue(scroll, s => new Follower(s))
                 .Follow(e.NewValue as INotifyCollectionChanged);
    }

    // Listens to the source while the scroll region is loaded.
    private sealed class Follower
    {
        private readonly ScrollViewer _scroll;
        private INotifyCollectionChanged? _source;
        private bool _listening;

        public Follower(ScrollViewer scroll)
        {
            _scroll = scroll;
            // Loading again resumes listening. Unloading stops it, so the source does not keep an
            // unloaded region alive through its handler.
            scroll.Loaded += (_, _) => Listen(true);
            scroll.Unloaded += (_, _) => Listen(false);
        }

        public void Follow(INotifyCollectionChanged? source)
        {
            // The old source is detached before the switch. The new one is attached at once, even
            // before the region loads; the Loaded handler then finds it already listening.
            Listen(false);
            _source = source;
            Listen(true);
        }

        private void Listen(bool on)
        {
            // _listening keeps a handler from being added twice, or removed when it was never
            // added.
            if (_source is null || on == _listening) return;
            _listening = on;
            if (on) _source.CollectionChanged += OnChanged;
            else _source.CollectionChanged -= OnChanged;
        }

        private void OnChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            // Removes, moves and replacements never scroll.
            if (e.Action is not (NotifyCollectionChangedAction.Add or NotifyCollectionChangedAction.Reset)) return;
            // AtEnd is read before layout takes in the new items, so it tells where the reader
            // was. For example, with 1000px to scroll, an offset of 976 or more counts as the end,
            // and content that fits always does. Pin runs first, and when it says yes AtEnd is not
            // read.
            if ((GetPin(_scroll)?.Invoke(e) ?? false) || AtEnd(_scroll))
                _scroll.Dispatcher.InvokeAsync(new Action(_scroll.ScrollToEnd), DispatcherPriority.Background);
        }
    }
}

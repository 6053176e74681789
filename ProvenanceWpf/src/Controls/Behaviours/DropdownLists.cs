using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Automation;
using System.Windows.Input;
using System.Windows.Automation.Peers;

namespace Provenance.Wpf.Controls.Behaviours;

/// <summary>
/// Keeps a drop-down list still under the pointer. A row the pointer has just
/// entered does not bring itself into view, so a partly visible row does not
/// scroll the list when the pointer rests on it. The wheel over a list that
/// scrolls by item moves it by one row per line instead.
/// </summary>
public static class DropdownLists
{
    private static ComboBoxItem? _entering;

    /// <summary>
    /// Class handlers add up on each call, so call this once. The enter handler also sees events
    /// that are already handled, so a template that handles MouseEnter does not hide it.
    /// </summary>
    public static void Install()
    {
        EventManager.RegisterClassHandler(typeof(ComboBoxItem), Mouse.MouseEnterEvent, new MouseEventHandler(OnEnter), true);
        EventManager.RegisterClassHandler(typeof(ComboBoxItem), FrameworkElement.RequestBringIntoViewEvent, new RequestBringIntoViewEventHandler(OnBringIntoView));
        EventManager.RegisterClassHandler(typeof(ComboBoxItem), Mouse.MouseWheelEvent, new MouseWheelEventHandler(OnWheel));
    }

    // The row is marked as being entered until the dispatcher gets to the queued
    // clearing, so a bring-into-view request it makes in between is refused.
    private static void OnEnter(object sender, MouseEventArgs e)
    {
        var row = (ComboBoxItem)sender;
        _entering = row;
        // Send is the highest priority, so the mark is cleared before other queued work, right
        // after the requests made while the row is being entered.
        row.Dispatcher.BeginInvoke(DispatcherPriority.Send, (Action)(() =>
        {
            // A later row may have been entered in the meantime; its mark is left alone.
            if (_entering == row) _entering = null;
        }));
    }

    private static void OnBringIntoView(object sender, RequestBringIntoViewEventArgs e)
    {
        if (ReferenceEquals(sender, _entering)) e.Handled = true;
    }

    // Over a virtualised list that scrolls by item, the wheel moves the list by
    // one row per system wheel line, or by a page when the
    // system setting asks for pages.
    private static void OnWheel(object sender, MouseWheelEventArgs e)
    {
        var item = (ComboBoxItem)sender;
        // Other panels keep the default wheel handling.
        if (VisualTreeHelper.GetParent(item) is not VirtualizingStackPanel) return;
        var box = ItemsControl.ItemsControlFromItemContainer(item);
        if (box is null || VirtualizingPanel.GetScrollUnit(box) != ScrollUnit.Item) return;
        DependencyObject? part = item;
        while (part is not null and not ScrollViewer) part = VisualTreeHelper.GetParent(part);
        if (part is not ScrollViewer scroll) return;

        var lines = SystemParameters.WheelScrollLines;
        // A negative setting means a page per notch. The offset counts rows, so 3 lines with one
        // notch up (Delta 120) scroll 3 rows up.
        var rows = lines < 0 ? scroll.ViewportHeight : lines;
        scroll.ScrollToVerticalOffset(scroll.VerticalOffset - rows * e.Delta / 120);
        // Marked handled so the list's own item-based scroll does not add to it.
        e.Handled = true;
    }
}

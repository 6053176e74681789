using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using Provenance.Wpf.ViewModels.Shared;

namespace Provenance.Wpf.Controls.Behaviours;

/// <summary>Turns a view model's <see cref="MenuAction"/> list into a WPF context menu.</summary>
public static class Menus
{
    /// <summary>The button whose menu is on screen.</summary>
    private static FrameworkElement? _from;
    /// <summary>The button being pressed right now, if its own press is what closed the menu.</summary>
    private static FrameworkElement? _shutBy;
    /// <summary>
    /// Held as a DependencyObject so that both a ContextMenu and a Popup can be opened and closed
    /// through Popup.IsOpenProperty.
    /// </summary>
    private static DependencyObject? _open;

    /// <summary>A menu entry, for building one outside <see cref="Fill"/>.</summary>
    public static MenuItem Item(string header, bool enabled, Action click)
    {
        var item = new MenuItem { Header = header, IsEnabled = enabled };
        item.Click += (_, _) => click();
        return item;
    }

    public static void Fill(ContextMenu menu, IEnumerable<MenuAction> actions)
    {
        // Clearing first means that filling the same menu again replaces its entries rather than
        // appending to them.
        menu.Items.Clear();
        foreach (var action in actions)
            menu.Items.Add(Build(action));
    }

    /// <summary>Fills <paramref name="menu"/> and puts a Copy entry for <paramref name="box"/> first.</summary>
    public static void FillLine(ContextMenu menu, TextBox box, IEnumerable<MenuAction> actions)
    {
        Fill(menu, actions);
        // Goes in after Fill, because Fill clears whatever was there before.
        menu.Items.Insert(0, new MenuItem
        {
            Header = "Copy",
            Command = ApplicationCommands.Copy,
            CommandTarget = box,
        });
    }

    /// <summary>Whether <paramref name="button"/>'s menu is on screen.</summary>
    internal static bool OpenFrom(FrameworkElement button)
        => ReferenceEquals(_from, button) && _open?.GetValue(Popup.IsOpenProperty) is true;

    /// <summary>
    /// <para>Opens the menu from a button's press, or closes it when that button's menu is already open.
    /// Any other open menu is closed first.</para>
    ///
    /// <para>When a press on the button is what closed its menu, that is remembered, so the click
    /// that follows does not put the menu straight back up.</para>
    /// </summary>
    public static void Toggle(FrameworkElement button, Func<ContextMenu?> build, PlacementMode placement = PlacementMode.Bottom)
        => Flip(button, () =>
        {
            if (build() is not { } built)
                return null;
            built.PlacementTarget = button;
            built.Placement = placement;
            return built;
        });

    /// <inheritdoc cref="Toggle(FrameworkElement, Func{ContextMenu?}, PlacementMode)"/>
    /// <remarks>For a menu that is not a <see cref="ContextMenu"/>, and so has to be already placed and sized.</remarks>
    public static void Toggle(FrameworkElement button, Func<Popup?> build)
        => Flip(button, build);

    private static void Flip(FrameworkElement button, Func<DependencyObject?> build)
    {
        // This button's own press closed its menu; the click that follows is not a request for a new one.
        if (ReferenceEquals(_shutBy, button))
        {
            _shutBy = null;
            return;
        }

        // Read before the close below, because once the menu is closed OpenFrom is false and this
        // press would reopen it.
        var reopen = OpenFrom(button);
        _open?.SetValue(Popup.IsOpenProperty, false);
        // The close above runs the menu's close handler, which can mark this press as the one that
        // shut it. This toggle did the closing itself, so the mark is dropped.
        _shutBy = null;

        // When this button's menu was open, the press only closes it. A null build leaves nothing
        // open.
        if (reopen || build() is not { } menu)
            return;

        menu.SetValue(Popup.IsOpenProperty, true);
        // If the menu did not stay open, nothing is recorded and no close handler is attached.
        if (menu.GetValue(Popup.IsOpenProperty) is false)
            return;

        _from = button;
        _open = menu;

        // Once the menu closes, forget it, and remember whether a press on the button closed it.
        var isOpen = DependencyPropertyDescriptor.FromProperty(Popup.IsOpenProperty, menu.GetType());
        // The handler removes itself on the first close, so each successful opening leaves at most
        // one handler behind.
        EventHandler? changed = null;
        changed = (_, _) =>
        {
            if (menu.GetValue(Popup.IsOpenProperty) is true)
                return;
            isOpen.RemoveValueChanged(menu, changed!);
            // Clears the record only while it still points at this menu, so a menu opened since
            // then keeps its entry.
            if (ReferenceEquals(_open, menu) && ReferenceEquals(_from, button))
            {
                _from = null;
                _open = null;
            }
            // A press on the button closed the menu. The Click from that same press will reach
            // Flip, and _shutBy makes it do nothing.
            if (PressIsOn(button))
                ShutBy(button);
        };
        isOpen.AddValueChanged(menu, changed);
    }

    private static void ShutBy(FrameworkElement button)
    {
        _shutBy = button;
        // Background priority lets pending input run first, so that Click is seen before the mark
        // can be cleared.
        button.Dispatcher.BeginInvoke(DispatcherPriority.Background, () =>
        {
            if (!button.IsMouseCaptured)
                Clear();
            else
            {
                // The press still holds the mouse; forget it only once the mouse is let go.
                MouseEventHandler? lost = null;
                lost = (_, _) =>
                {
                    button.LostMouseCapture -= lost;
                    button.Dispatcher.BeginInvoke(DispatcherPriority.Background, Clear);
                };
                button.LostMouseCapture += lost;
            }
        });
        void Clear()
        {
            // Another press may have replaced the mark in the meantime, so only this button's mark
            // is cleared.
            if (ReferenceEquals(_shutBy, button))
                _shutBy = null;
        }
    }

    /// <summary>
    /// Elements that are not a ButtonBase count as pressed while the left button is down over them.
    /// </summary>
    private static bool Pressed(FrameworkElement button)
        => button is ButtonBase { IsPressed: true }
            || Mouse.LeftButton == MouseButtonState.Pressed && Under(button);

    /// <summary>Whether the mouse is over <paramref name="button"/>.</summary>
    internal static bool Under(FrameworkElement button)
    {
        // Without a presentation source the element is not on screen, so the mouse counts as not
        // over it.
        if (PresentationSource.FromVisual(button) is null)
            return false;
        var at = Mouse.GetPosition(button);
        // The right and bottom edges are excluded: with a width of 100, X from 0 up to 99.99
        // counts as inside.
        return at.X >= 0 && at.Y >= 0 && at.X < button.ActualWidth && at.Y < button.ActualHeight;
    }

    /// <summary>
    /// Assignable, so the press test can be replaced; it defaults to Pressed.
    /// </summary>
    internal static Func<FrameworkElement, bool> PressIsOn = Pressed;

    private static object Build(MenuAction action)
    {
        if (action.IsSeparator)
            return new Separator();

        var item = new MenuItem
        {
            Header = Header(action),
            IsEnabled = action.Enabled,
        };
        if (action.Checked is { } on)
        {
            item.IsCheckable = true;
            item.IsChecked = on;
        }

        if (action.Items is { } items)
        {
            foreach (var child in items)
                item.Items.Add(Build(child));

            // A submenu with no children is disabled, whatever Enabled says.
            if (items.Count == 0)
                item.IsEnabled = false;
        }

        if (action.Run is { } run)
            item.Click += (_, _) => run();

        if (action.Tip is { } tip)
        {
            item.ToolTip = tip;
            // Keeps the tip showing on disabled entries as well.
            ToolTipService.SetShowOnDisabled(item, true);
        }

        return item;
    }

    /// <summary>An entry's text, with <see cref="MenuAction.Detail"/> under it when there is one.</summary>
    private static object Header(MenuAction action)
    {
        var detail = action.Detail;
        // A null Detail gives plain text. An empty Detail still gives the panel, but without the
        // second line.
        if (detail is null)
            return action.Header;

        var panel = new StackPanel();
        panel.Children.Add(new TextBlock { Text = action.Header, FontSize = 13 });
        if (detail.Length > 0)
            panel.Children.Add(new TextBlock
            {
                Text = detail,
                FontSize = 11,
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 280,
            });
        return panel;
    }
}

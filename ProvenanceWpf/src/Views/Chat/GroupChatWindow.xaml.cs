using System;
using System.Windows;
using System.Windows.Controls;
using Provenance.Wpf.ViewModels.Chat;
using Provenance.Wpf.Controls;
using Provenance.Wpf.Controls.Behaviours;

namespace Provenance.Wpf.Views.Chat;

/// <summary>
/// The window on one group chat. Closing it hides it rather than ending the session;
/// CloseQuietly closes it for real.
/// </summary>
public partial class GroupChatWindow : AppWindow
{
    // The timer drives the view model's Tick while it says it needs one.
    readonly GroupChatViewModel _vm;
    readonly System.Windows.Threading.DispatcherTimer _tick = new()
    {
        Interval = TimeSpan.FromMilliseconds(500),
    };

    // Set when the window is to close for real rather than hide.
    bool _quiet;

    public GroupChatWindow(GroupChatViewModel vm)
    {
        InitializeComponent();

        DataContext = _vm = vm;
        _vm.Ended += OnEnded;
        _vm.LineArrived += OnLineArrived;

        _tick.Tick += (_, _) =>
        {
            _vm.Tick();
            // Once the view model has no more work the timer stops itself; TickNeeded starts it
            // again.
            if (!_vm.NeedsTick)
            {
                _tick.Stop();
            }
        };
        // The view model asks for the timer again when it has work.
        _vm.TickNeeded += OnTickNeeded;
        // A view model that already has work when the window opens gets ticks straight away.
        if (_vm.NeedsTick)
        {
            _tick.Start();
        }

        Activated += (_, _) =>
        {
            _vm.WindowActivated();
            TaskbarFlash.StopIfFlashing(this);
        };
        Deactivated += (_, _) => _vm.WindowActive = false;
        // Deactivated does not always follow Hide(), so a hidden window is marked inactive too.
        IsVisibleChanged += (_, _) =>
        {
            if (!IsVisible)
            {
                _vm.WindowActive = false;
            }
        };

        Closing += (_, e) =>
        {
            if (_quiet)
            {
                return;
            }
            // Cancelling turns every ordinary close, the title bar's included, into a hide, so the
            // session keeps running.
            e.Cancel = true;
            Hide();
        };
        Closed += (_, _) =>
        {
            // Detaches from the view model so its events and ticks no longer reach a closed
            // window.
            _tick.Stop();
            _vm.TickNeeded -= OnTickNeeded;
            _vm.Ended -= OnEnded;
            _vm.LineArrived -= OnLineArrived;
        };
    }

    void OnTickNeeded()
    {
        if (!_tick.IsEnabled)
        {
            _tick.Start();
        }
    }

    // Escape hides the window rather than closing it.
    protected override bool OnEscape()
    {
        Hide();
        return true;
    }

    /// <summary>Closes the window for real instead of hiding it.</summary>
    public void CloseQuietly()
    {
        // Must be set before Close, or the Closing handler would cancel the close and only hide.
        _quiet = true;
        _vm.CloseQuietly();
        Close();
    }

    /// <summary>
    /// The session ended: the window hides and passes on the parting message, if there is one.
    /// </summary>
    void OnEnded(string? message)
    {
        Hide();
        if (message is not null)
        {
            _vm.Tell(message);
        }
    }

    /// <summary>
    /// A line arrived: the taskbar flashes if that is wanted and the window is visible but not in front.
    /// </summary>
    void OnLineArrived(string group, string who, string text, int count)
    {
        // A hidden window or one already in front does not flash; activating the window stops the
        // flash.
        if (!_vm.FlashWanted || !IsVisible || IsActive)
        {
            return;
        }
        TaskbarFlash.Start(this);
    }

    void OnHide(object sender, RoutedEventArgs e) => Hide();

    /// <summary>Exit ends the session once confirmed; a session no longer open just hides the window.</summary>
    void OnExit(object sender, RoutedEventArgs e)
    {
        // A session that is no longer open needs no confirmation.
        if (!_vm.Open)
        {
            Hide();
            return;
        }
        if (_vm.ConfirmExit())
        {
            _vm.Exit();
        }
    }

    /// <summary>More toggles the view model's menu below the button.</summary>
    void OnMore(object sender, RoutedEventArgs e) =>
        Menus.Toggle(MoreButton, () =>
        {
            var menu = new ContextMenu();
            Menus.Fill(menu, _vm.MoreMenu());
            return menu;
        }, System.Windows.Controls.Primitives.PlacementMode.Bottom);

    /// <summary>The menu on a line; it is cancelled unless the sender is a line's text box with a menu.</summary>
    void OnLineMenu(object sender, ContextMenuEventArgs e)
    {
        if (sender is not TextBox box || box.DataContext is not GroupChatLineItem line
            || box.ContextMenu is not { } menu)
        {
            // Marking it handled cancels the opening, so the empty menu from the style never
            // shows.
            e.Handled = true;
            return;
        }
        FillLineMenu(menu, box, line);
    }

    /// <summary>Fills a line's menu with the view model's entries for that line.</summary>
    internal void FillLineMenu(ContextMenu menu, TextBox box, GroupChatLineItem line)
    {
        Menus.FillLine(menu, box, _vm.LineMenu(line));
    }
}

using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using Provenance.Common.Game.Windower;
using Provenance.Wpf.Win32;

namespace Provenance.Wpf.Views.Settings;

/// <summary>
/// The Windower/Ashita tab – captures the console key bind from the
/// physical key pressed on the console-key button.
/// </summary>
public partial class WindowerAshitaPage : UserControl
{
    // The window the page sits in.
    private Window? _window;

    // Window messages naming a physical key press.
    private const int WmKeyDown = 0x0100;
    private const int WmSysKeyDown = 0x0104;

    // MAPVK_VK_TO_VSC_EX: virtual key → scan code, keeping the E0 flag.
    private const uint MapVkToVscEx = 4;

    public WindowerAshitaPage()
    {
        this.InitializeComponent();

        // The host window is looked up on Loaded and released on Unloaded, so the page never stays
        // subscribed to a window it left.
        this.Loaded += (_, _) =>
        {
            _window = Window.GetWindow(this);
            if (_window is null)
                return;

            _window.Deactivated += this.OnWindowDeactivated;
            _window.PreviewMouseDown += this.OnWindowMouseDown;
        };

        this.Unloaded += (_, _) =>
        {
            if (_window is null)
                return;

            _window.Deactivated -= this.OnWindowDeactivated;
            _window.PreviewMouseDown -= this.OnWindowMouseDown;
            _window = null;
        };
    }

    /// Stop listening for the console bind when the window loses focus.
    private void OnWindowDeactivated(object? sender, EventArgs e) => this.CancelConsoleKey();

    /// Stop listening for the console bind when the click lands outside the button.
    private void OnWindowMouseDown(object sender, MouseButtonEventArgs e)
    {
        // A click on the console-key button itself keeps the capture going.
        if (!this.ConsoleKeyButton.IsMouseOver)
            this.CancelConsoleKey();
    }

    private void CancelConsoleKey()
        => (this.DataContext as ViewModels.Settings.SettingsViewModel)?.Windower.CancelConsoleKey();

    private void OnConsoleKeyFocusLost(object sender, KeyboardFocusChangedEventArgs e)
        => this.CancelConsoleKey();

    private void OnConsoleKeyDown(object sender, KeyEventArgs e)
    {
        if (this.DataContext is not ViewModels.Settings.SettingsViewModel vm || vm.Windower?.WaitingForConsoleKey != true)
            return;

        // While waiting, the key is marked handled so it reaches no other handler.
        e.Handled = true;
        // Auto-repeat is ignored, so a held key is reported once.
        if (!e.IsRepeat)
            vm.Windower.PressConsoleKey(DirectInputCode(e.Key == Key.System ? e.SystemKey : e.Key));
    }

    private void OnConsoleKeyUp(object sender, KeyEventArgs e)
    {
        if (this.DataContext is not ViewModels.Settings.SettingsViewModel vm || vm.Windower?.WaitingForConsoleKey != true)
            return;

        e.Handled = true;
        // Windows usually delivers no key-down for PrintScreen, so it is taken on release instead.
        if ((e.Key == Key.System ? e.SystemKey : e.Key) == Key.PrintScreen)
            vm.Windower.PressConsoleKey(DirectInputCode(Key.PrintScreen));
    }

    /// The DirectInput code of a physical key, from the scan code Windows
    /// reported (so ] and OEM102 stay distinct, and keypad-Enter stays apart).
    private static int DirectInputCode(Key key)
    {
        var virtualKey = KeyInterop.VirtualKeyFromKey(key);
        var message = ComponentDispatcher.CurrentKeyboardMessage;
        uint scancode;

        // The scan code Windows sent is used only when the current message is a key-down for this
        // same virtual key. In lParam, bits 16–23 are the scan code and bit 24 is the extended
        // flag: 0x011C0001 gives scan 0x1C, extended.
        if ((message.message == WmKeyDown || message.message == WmSysKeyDown) && (int)message.wParam == virtualKey)
        {
            var lParam = message.lParam.ToInt64();
            return WindowerKeyNames.DirectInputCode(virtualKey, (int)(lParam >> 16) & 0xFF, (lParam & 0x01000000) != 0);
        }
        else
        {
            // Otherwise the scan code is mapped from the virtual key, where a high byte of E0 or
            // E1 marks an extended key.
            scancode = User32.MapVirtualKeyW((uint)virtualKey, MapVkToVscEx);
        }

        return WindowerKeyNames.DirectInputCode(
            virtualKey,
            (int)(scancode & 0xFF),
            (scancode & 0xFF00) == 0xE000 || (scancode & 0xFF00) == 0xE100);
    }
}

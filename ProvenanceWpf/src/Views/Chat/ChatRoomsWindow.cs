using Provenance.Common.Social;
using Provenance.Wpf.Controls;
using Provenance.Wpf.Controls.Behaviours;
using Provenance.Wpf.Services;
using Provenance.Wpf.ViewModels.Chat;
using Provenance.Wpf.ViewModels.Social;
using System.ComponentModel;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Provenance.Wpf.Views.Chat
{
  /// <summary>
  /// The chat rooms window: the room list, and once a room is entered its lines, its members and the compose bar
  /// with its colour and emoticon pickers.
  /// </summary>
  public partial class ChatRoomsWindow : AppWindow
  {
    private readonly ChatRoomsViewModel _vm;
    // Set while the window closes without asking about the entered room.
    private bool _quiet;
    // A leaving question waiting to be raised, and a close that has already been answered.
    private bool _asking, _leaving;
    private bool _closed;

    public ChatRoomsWindow(SocialViewModel social, IDialogs dialogs, System.Func<string, string, bool> savePassword, System.Action dropPassword, System.Func<int, ImageSource> emote = null)
    {
      InitializeComponent();
      // The time setting is passed as a getter, so the view model reads its current value each
      // time rather than a copy taken here.
      DataContext = _vm = new ChatRoomsViewModel(social, dialogs, savePassword, dropPassword, emote, () => social.ShowTimes);
      Activated += (_, _) => _vm.RefreshTimes();
      Loaded += (_, _) => _vm.Start();
      // _closed is set before the view model is disposed, so a leaving question still queued on
      // the dispatcher returns without acting.
      Closed += (_, _) => { _closed = true; _vm.Dispose(); };
    }

    /// <summary>Escape does not close the window while a room is entered.</summary>
    protected override bool OnEscape() => _vm.InRoom ? false : base.OnEscape();

    /// <summary>Close the window without the leaving question.</summary>
    public void CloseQuietly()
    {
      _quiet = true;
      _vm.CloseQuietly();
      Close();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
      // Closes made with CloseQuietly, closes already answered by AskToLeave, and application
      // shutdown all go through without the question.
      if (_vm.InRoom && !_quiet && !_leaving && !WindowOwner.AppClosing)
      {
        // Every other close is cancelled here; it is repeated later from AskToLeave only if the
        // user agrees to leave.
        e.Cancel = true;
        // Only one question at a time.
        if (_asking)
          return;
        _asking = true;
        // Raised on the next dispatcher pass, outside the closing handler.
        Dispatcher.BeginInvoke(AskToLeave);
        return;
      }
      base.OnClosing(e);
    }

    /// <summary>The leaving question, asked once for any way the window closes while a room is entered.</summary>
    private void AskToLeave()
    {
      try
      {
        if (_closed)
          return;
        WindowManager.BringBack(this, true);
        // InRoom is read again because the room may have been left while the question waited. If
        // the user declines, the window stays open.
        if (_vm.InRoom && !_vm.ConfirmLeave())
          return;
      }
      finally
      {
        // Cleared in finally so that a failure while asking does not swallow every later close
        // attempt.
        _asking = false;
      }
      // The window can close while the question is showing, so the check is repeated before
      // closing it.
      if (_closed)
        return;
      // The question is already answered, so this close goes through.
      _leaving = true;
      try
      {
        // Close re-enters OnClosing at once, where _leaving lets it through.
        Close();
      }
      finally
      {
        // Reset so that if something else cancels this close, the next attempt asks again.
        _leaving = false;
      }
    }

    /// <summary>Double-clicking a room enters it; double-clicks outside an item are ignored.</summary>
    private void OnRoomDoubleClick(object sender, MouseButtonEventArgs e)
    {
      // ContainerFromElement gives no ListBoxItem for double-clicks on the scrollbar or empty
      // space, so those do not enter the selected room.
      if (e.OriginalSource is System.Windows.DependencyObject d && ItemsControl.ContainerFromElement(RoomList, d) is ListBoxItem && _vm.EnterCommand.CanExecute(null))
        _vm.EnterCommand.Execute(null);
    }

    /// <summary>A member's context menu opens only when that member can be kicked.</summary>
    private void OnMemberMenu(object sender, ContextMenuEventArgs e)
    {
      // The XAML menu is empty and is filled here on each opening; marking the event handled stops
      // it opening at all.
      if (sender is not FrameworkElement element || element.DataContext is not ChatMemberItem member || !_vm.CanKick(member) || element.ContextMenu is not { } menu)
        e.Handled = true;
      else
        FillMemberMenu(menu, member);
    }

    /// <summary>A member's menu button builds a fresh menu for that member each time it opens.</summary>
    private void OnMemberMenuButton(object sender, RoutedEventArgs e)
    {
      if (sender is not FrameworkElement button || button.DataContext is not ChatMemberItem member || !_vm.CanKick(member))
        return;
      Menus.Toggle(button, () => { var menu = new ContextMenu(); FillMemberMenu(menu, member); return menu; }, PlacementMode.Bottom);
    }

    internal void FillMemberMenu(ContextMenu menu, ChatMemberItem member) => Menus.Fill(menu, _vm.MemberMenu(member));

    /// <summary>The Password button's menu.</summary>
    private void OnPasswordMenu(object sender, RoutedEventArgs e)
    {
      if (sender is not FrameworkElement button)
        return;
      Menus.Toggle(button, () => { var menu = new ContextMenu(); Menus.Fill(menu, _vm.PasswordMenu()); return menu; }, PlacementMode.Bottom);
    }

    /// <summary>The colour picker: "No colour" over a swatch for each choice, the current one checked.</summary>
    private void OnColourMenu(object sender, RoutedEventArgs e)
    {
      if (sender is not FrameworkElement button)
        return;
      Menus.Toggle(button, () => ColourMenu(button), PlacementMode.Top);
    }

    /// <summary>Builds the colour menu shown above the button.</summary>
    internal ContextMenu ColourMenu(FrameworkElement button)
    {
      var menu = new ContextMenu { PlacementTarget = button, Placement = PlacementMode.Top };
      // A colour of -1 is what "No colour" sets.
      menu.Items.Add(Menus.Item("No colour", true, () => _vm.Colour = -1));
      foreach (var c in _vm.ColourChoices)
      {
        var swatch = new System.Windows.Shapes.Rectangle { Width = 90, Height = 14, Fill = c.Swatch, RadiusX = 3, RadiusY = 3 };
        var item = new MenuItem { Header = swatch, IsChecked = _vm.Colour == c.Pick };
        // The header is only a swatch with no text, so screen readers need the choice's name set
        // here.
        AutomationProperties.SetName(item, c.Name);
        item.Click += (_, _) => _vm.Colour = c.Pick;
        menu.Items.Add(item);
      }
      return menu;
    }

    /// <summary>The emoticon picker.</summary>
    private void OnEmoteMenu(object sender, RoutedEventArgs e)
    {
      if (sender is FrameworkElement button)
        Menus.Toggle(button, () => EmotePopup(button));
    }

    /// <summary>
    /// A popup above the button: "NO" for no emoticon, then a button for each emoticon, eight to a row.
    /// </summary>
    internal Popup EmotePopup(FrameworkElement button)
    {
      // "NO" takes the first cell, so choices start in the second. For example, 15 emoticons plus
      // "NO" make 16 cells, which is two full rows.
      var grid = new UniformGrid { Columns = 8 };
      var none = new Button { Content = "NO", Width = 34, Height = 34, Margin = new Thickness(2), Padding = new Thickness(0), Style = (Style)FindResource("IconButton"), FontSize = 11 };
      AutomationProperties.SetName(none, "No emoticon");
      var panel = new Border { BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6), Padding = new Thickness(6), Child = grid };
      panel.SetResourceReference(Border.BackgroundProperty, "Surface.2");
      panel.SetResourceReference(Border.BorderBrushProperty, "Border.Window");
      var popup = new Popup { PlacementTarget = button, Placement = PlacementMode.Top, StaysOpen = false, AllowsTransparency = true, Child = panel };
      // Each button closes the popup itself, since StaysOpen=false closes it only on clicks
      // outside. Emoticon 0 means none.
      none.Click += (_, _) => { _vm.Emoticon = 0; popup.IsOpen = false; };
      grid.Children.Add(none);
      foreach (var e in _vm.EmoteChoices)
      {
        var face = new Button { Content = new Image { Source = e.Image, Width = 32, Height = 32 }, Width = 34, Height = 34, Margin = new Thickness(2), Padding = new Thickness(0), Style = (Style)FindResource("IconButton") };
        AutomationProperties.SetName(face, e.Name);
        face.Click += (_, _) => { _vm.Emoticon = e.Index; popup.IsOpen = false; };
        grid.Children.Add(face);
      }
      return popup;
    }
  }
}

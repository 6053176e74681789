using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Provenance.Common.Social;
using Provenance.Wpf.Controls;
using Provenance.Wpf.ViewModels.Chat;
using Provenance.Wpf.ViewModels.Shared;

namespace Provenance.Wpf.Views.Chat
{
  /// <summary>
  /// The dialog for creating a chat room: its name, its zone, how many may join it (2 to 20), an optional
  /// password entered twice, and three categories.  Every field is checked before the room is made.
  /// </summary>
  public partial class CreateRoomDialog : AppWindow
  {
    private Func<string, bool> _confirm;

    /// <summary>
    /// Items 0 to 18 stand for 2 to 20 members, so index 8 is "10 members". OnPasswordSwitch is
    /// called again because its Checked call during InitializeComponent ran before the password
    /// boxes existed.
    /// </summary>
    internal CreateRoomDialog() { InitializeComponent(); for (var n = 2; n <= 20; n++) OccupancyBox.Items.Add($"{n} members"); OccupancyBox.SelectedIndex = 8; OnPasswordSwitch(this, new RoutedEventArgs()); Loaded += (_, _) => NameBox.Focus(); }

    internal static CreateRoomDialog For(IReadOnlyList<ChatZone> zones, int zone, IReadOnlyList<ChatCategory> categories, Func<string, bool> confirm)
    {
      var dialog = new CreateRoomDialog { _confirm = confirm };
      foreach (var z in zones)
        dialog.ZoneBox.Items.Add(new Choice<int>(z.Code, z.Name));
      // No zone is preselected when the given zone is not listed.
      dialog.ZoneBox.SelectedItem = dialog.ZoneBox.Items.Cast<Choice<int>>().FirstOrDefault(c => c.Code == zone);
      void Fill(ComboBox box, int from)
      {
        box.Items.Add(new Choice<int>(0, "Not set"));
        // Each box takes the categories coded from its base up to but not including base + 100, so
        // Purpose gets 200 to 299. Code 0 is "Not set".
        foreach (var c in categories.Where(c => c.Code >= from && c.Code < from + 100).OrderBy(c => c.Code))
          box.Items.Add(new Choice<int>(c.Code, c.Name));
        box.SelectedIndex = 0;
      }
      Fill(dialog.MembersBox, 100);
      Fill(dialog.PurposeBox, 200);
      Fill(dialog.LanguageBox, 300);
      return dialog;
    }

    /// <summary>
    /// Show the dialog over <paramref name="owner"/> and take the form from it, or null when cancelled.
    /// The password boxes are cleared afterwards.
    /// </summary>
    public static ChatRoomForm Prompt(Window owner, IReadOnlyList<ChatZone> zones, int zone, IReadOnlyList<ChatCategory> categories, Func<string, bool> confirm)
    {
      var dialog = For(zones, zone, categories, confirm);
      try
      {
        return dialog.ShowDialogOver(owner) == true ? dialog.Form : null;
      }
      finally
      {
        // Cleared in finally, so the boxes are emptied on cancel and on failure too.
        dialog.PasswordBox.Clear();
        dialog.ConfirmBox.Clear();
      }
    }

    /// <summary>The assembled form once the dialog has been accepted.</summary>
    internal ChatRoomForm Form { get; private set; }

    /// <summary>
    /// With nothing selected, the code reads as 0 and the text as "Not set", the same as the "Not
    /// set" choice.
    /// </summary>
    private int Code(ComboBox box) => (box.SelectedItem as Choice<int>)?.Code ?? 0;
    private string Text(ComboBox box) => (box.SelectedItem as Choice<int>)?.Text ?? "Not set";

    /// <summary>What's wrong with the boxes, or null when the room can be made.</summary>
    internal string Problem()
    {
      bool protect = PasswordOn.IsChecked == true;
      if (ZoneBox.SelectedItem == null)
        return "No zone is selected.\nCannot create room.";
      string named = ChatRoomFiles.RoomNameProblem(NameBox.Text);
      if (named != null)
        return named;
      string password;
      // Password rules apply only when a password is required. A rule problem is reported before a
      // mismatch.
      if (protect && (password = ChatRoomFiles.NewPasswordProblem(PasswordBox.Password)) != null)
        return password;
      if (protect && PasswordBox.Password != ConfirmBox.Password)
        return "The password entered in Confirm password does not match.";
      return null;
    }

    /// <summary>
    /// DialogResult is set only on success, so an error or a declined confirmation leaves the
    /// dialog open.
    /// </summary>
    private void OnCreate(object sender, RoutedEventArgs e) { if (TryCreate()) DialogResult = true; }

    internal bool TryCreate()
    {
      var problem = Problem();
      if (problem != null)
      {
        ErrorText.Text = problem;
        ErrorText.Visibility = Visibility.Visible;
        return false;
      }
      bool protect = PasswordOn.IsChecked == true;
      // The index maps back to a count, so index 8 gives 10.
      int members = OccupancyBox.SelectedIndex + 2;
      // The caller confirms the room before it is made.
      string question = ChatRoomsViewModel.CreateQuestion(Text(ZoneBox), members, protect, Text(MembersBox), Text(PurposeBox), Text(LanguageBox));
      // Only an explicit false stops creation; with no confirm callback, the room is made without
      // asking.
      if (_confirm?.Invoke(question) == false)
        return false;
      // The stored name is trimmed. The password is null when none is required.
      Form = new ChatRoomForm(Code(ZoneBox), NameBox.Text.Trim(), members, protect ? PasswordBox.Password : null,
        Code(MembersBox), Code(PurposeBox), Code(LanguageBox));
      return true;
    }

    private void OnPasswordSwitch(object sender, RoutedEventArgs e)
    {
      // Checked can fire during InitializeComponent, before the password boxes exist.
      if (PasswordBox == null || ConfirmBox == null)
        return;
      bool protect = PasswordOn.IsChecked == true;
      PasswordBox.IsEnabled = ConfirmBox.IsEnabled = protect;
      if (!protect)
      {
        // Passwords that are no longer wanted are not kept.
        PasswordBox.Clear();
        ConfirmBox.Clear();
      }
      // Switching the password option also hides any shown error.
      OnChanged(sender, e);
    }

    // Any change hides the error message.
    private void OnChanged(object sender, RoutedEventArgs e) { if (ErrorText != null) ErrorText.Visibility = Visibility.Collapsed; }

    private void OnCancel(object sender, RoutedEventArgs e) => DialogResult = false;
  }
}

/*
 * Shows every kind of dialog through IDialogs, as used by the WPF app. WpfDialogs forwards each
 * call to a dialog view, which is given the window that WindowOwner.Find returns as its owner. The
 * exceptions are the folder and file pickers, which are shown without an owner. Default is a
 * shared instance for code that is not handed an IDialogs. YesNo builds on Confirm, so it works
 * with any IDialogs, including test doubles.
 */
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Win32;
using Provenance.Common.Login;
using Provenance.Common.Social;
using Provenance.Wpf.ViewModels.Chat;
using Provenance.Wpf.ViewModels.Main;
using Provenance.Wpf.Views.Chat;
using Provenance.Wpf.Views.Dialogs;

namespace Provenance.Wpf.Services;

public static class DialogsExtensions
{
    /// <summary>
    /// Returns true only when the YES button confirms the dialog.
    /// </summary>
    public static bool YesNo(this IDialogs dialogs, string title, string body)
        => dialogs.Confirm(title, body, "YES", ConfirmStyle.Normal, "NO");
}

/// <summary>The WPF adapter. Each dialog is owned by the window WindowOwner finds.</summary>
public sealed class WpfDialogs : IDialogs
{
    /// <summary>
    /// The one instance used by callers that take no IDialogs parameter, such as
    /// DocsOpener.OpenReadmeLink.
    /// </summary>
    public static readonly IDialogs Default = new WpfDialogs();

    public void Info(string title, string body)
        => MessageDialog.ForNotice(title, body).ShowDialogOver(WindowOwner.Find());

    public void Error(string title, string body, bool offerLogs = false)
        => MessageDialog.ForNotice(title, body, offerLogs).ShowDialogOver(WindowOwner.Find());

    /// <summary>
    /// ShowDialogOver returns a nullable bool. Comparing it to true turns both false and null, for
    /// example a dialog closed without choosing, into false.
    /// </summary>
    public bool Confirm(string title, string body, string ok, ConfirmStyle style = ConfirmStyle.Normal, string? cancel = null)
        => MessageDialog.ForConfirm(title, body, ok, style, cancel).ShowDialogOver(WindowOwner.Find()) == true;

    /// <summary>
    /// The result comes straight from MessageDialog.Choose, with no mapping here.
    /// </summary>
    public int? Choose(string title, string body, string ok, string first, string second, ConfirmStyle style = ConfirmStyle.Normal)
        => MessageDialog.Choose(WindowOwner.Find(), title, body, ok, first, second, style);

    public string? Ask(string title, string prompt, string initial = "", int maxLength = 64, bool allowEmpty = false, Func<string, string?>? validate = null)
        => InputDialog.Prompt(WindowOwner.Find(), title, prompt, initial, maxLength, allowEmpty, validate);

    public string? AskSecret(string title, string prompt, int maxLength = 64, Func<string, string?>? validate = null)
        => InputDialog.PromptSecret(WindowOwner.Find(), title, prompt, maxLength, validate);

    public string? PickFolder(string title)
    {
        OpenFolderDialog dialog = new() { Title = title };
        // Returns null when the dialog is cancelled or closed.
        return dialog.ShowDialog() == true ? dialog.FolderName : null;
    }

    public string? PickFile(string title, string filter, string folder)
    {
        // A folder that does not exist is replaced by an empty InitialDirectory, so a stale path
        // never reaches the dialog.
        OpenFileDialog dialog = new()
        {
            Title = title, Filter = filter,
            InitialDirectory = Directory.Exists(folder) ? folder : "",
        };
        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }

    /// <summary>
    /// Every optional value is passed straight through to AccountDialog.Show, which fills the form
    /// and returns the result.
    /// </summary>
    public AccountDialogResult AskAccount(string accountName, bool useOtp, bool edit,
        string otpSource = "", string otpItem = "", bool requireAll = false,
        string polId = "", string squareEnixId = "", string otpAccount = "",
        AccountChecker? check = null)
        => AccountDialog.Show(WindowOwner.Find(), accountName, useOtp, edit, otpSource, otpItem, requireAll, polId, squareEnixId, otpAccount, check);

    public string? AskOtp(string source, string item, string reuseKey, string squareEnixId, string account)
        => OtpDialog.Ask(WindowOwner.Find(), source, item, reuseKey, squareEnixId, account);

    public bool AskAgreement(IReadOnlyDictionary<int, string> strings)
        => AgreementDialog.Ask(WindowOwner.Find(), strings);

    public ChatRoomForm? AskRoom(IReadOnlyList<ChatZone> zones, int zone, IReadOnlyList<ChatCategory> categories, Func<string, bool> confirm)
        => CreateRoomDialog.Prompt(WindowOwner.Find(), zones, zone, categories, confirm);
}

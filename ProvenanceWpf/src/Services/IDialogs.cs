/*
 * Declares the modal dialogs that view models reach through an interface. Through them a view
 * model can show information or an error, ask for a confirmation, a choice between two options,
 * text, a secret, a folder or file path, account details, a one-time code, an agreement or a chat
 * room form. ConfirmStyle lets a caller mark a confirmation as Normal, Destructive or SafeKeys.
 */
using Provenance.Common.Login;
using Provenance.Common.Social;
using Provenance.Wpf.ViewModels.Chat;
using Provenance.Wpf.ViewModels.Main;

namespace Provenance.Wpf.Services;

/// <summary>
/// How a confirmation looks.
/// </summary>
public enum ConfirmStyle
{
    Normal,
    Destructive,
    SafeKeys,
}

/// <summary>
/// Modal dialogs, behind an interface.
/// </summary>
public interface IDialogs
{
    void Info(string title, string body);

    void Error(string title, string body, bool offerLogs = false);

    bool Confirm(string title, string body, string ok, ConfirmStyle style = ConfirmStyle.Normal,
        string? cancel = null);

    /// <summary>
    /// Returns an int? for two offered options, first and second.
    /// </summary>
    int? Choose(string title, string body, string ok, string first, string second,
        ConfirmStyle style = ConfirmStyle.Normal);

    /// <summary>
    /// By default the initial text is empty and the length limit is 64. validate receives the typed
    /// text and returns a string?.
    /// </summary>
    string? Ask(string title, string prompt, string initial = "", int maxLength = 64,
        bool allowEmpty = false, Func<string, string?>? validate = null);

    string? AskSecret(string title, string prompt, int maxLength = 64, Func<string, string?>? validate = null);

    string? PickFolder(string title);

    string? PickFile(string title, string filter, string folder);

    /// <summary>
    /// Every argument after edit is optional. check is an async AccountChecker that can be handed
    /// to the dialog.
    /// </summary>
    AccountDialogResult? AskAccount(string accountName, bool useOtp, bool edit,
        string otpSource = "", string otpItem = "", bool requireAll = false,
        string polId = "", string squareEnixId = "", string otpAccount = "",
        AccountChecker? check = null);

    string? AskOtp(string? source, string? item, string? reuseKey, string? squareEnixId, string? account);

    /// <summary>
    /// The agreement text comes as strings keyed by int.
    /// </summary>
    bool AskAgreement(IReadOnlyDictionary<int, string> strings);

    ChatRoomForm? AskRoom(IReadOnlyList<ChatZone> zones, int zone, IReadOnlyList<ChatCategory> categories,
        Func<string, bool> confirm);
}

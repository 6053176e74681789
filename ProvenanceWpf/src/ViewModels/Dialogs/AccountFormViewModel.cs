using CommunityToolkit.Mvvm.ComponentModel;
using Provenance.Common.Login;
using Provenance.Common.Otp;
using Provenance.Wpf.ViewModels.Dialogs;
using Provenance.Wpf.ViewModels.Shared;
using Serilog;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Provenance.Wpf.ViewModels.Dialogs;

/// <summary>View model of the add and edit account window. Anything the test has to reach lives on the model.</summary>
public sealed partial class AccountFormViewModel : ObservableObject
{
    /// <summary>
    /// "" stands for no source.
    /// </summary>
    static readonly string[] Sources = ["", "bitwarden", "1password", "keepassxc"];

    readonly bool _required;
    readonly string _savedAccount;
    IReadOnlyList<OnePasswordAccount>? _accounts;

    // Every request about the tool carries a token; asking again, or cancelling, silences the earlier one.
    readonly LatestOnly _toolWork = new();
    ToolView _view;
    string? _tool;

    public event Action<AccountField>? FocusRequested;

    // Asks for the Bitwarden server address to be focused.
    public event Action? BitwardenUrlFocusRequested;

    internal ToolView View => _view;

    // The 1Password accounts to choose from.
    public ObservableCollection<AccountChoice> Accounts { get; } = [];

    // The sources to choose from, by name; "" stands for none.
    public IReadOnlyList<Choice<string>> SourceChoices { get; } =
        [.. Sources.Select(s => new Choice<string>(s, s == "" ? "None" : OtpSources.Name(s)))];

    // Bitwarden's own server, or "" for a self-hosted one at the address typed.
    public IReadOnlyList<Choice<string>> BwServers { get; } = [new("bitwarden.com", "bitwarden.com"), new("", "Self-hosted")];

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PolIdHint))]
    string _polId;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SquareEnixIdHint))]
    string _squareEnixId;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PolPasswordHint))]
    bool _polPasswordTyped;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SquareEnixPasswordHint))]
    bool _squareEnixPasswordTyped;

    [ObservableProperty]
    bool _useOtp;

    [ObservableProperty]
    string _otpSource;

    [ObservableProperty]
    string _otpItem;

    [ObservableProperty]
    string _otpItemHint = "";

    [ObservableProperty]
    string _otpSourceHelp = "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ErrorVisible))]
    string _errorText = "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Editing), nameof(ErrorVisible))]
    bool _checking;

    [ObservableProperty]
    string _checkText = "Verifying your account information...";

    [ObservableProperty]
    bool _toolPanelVisible;

    [ObservableProperty]
    bool _toolSpinnerVisible;

    [ObservableProperty]
    bool _toolSpinnerIndeterminate = true;

    [ObservableProperty]
    double _toolProgress;

    [ObservableProperty]
    string _toolText = "";

    [ObservableProperty]
    string? _toolButtonLabel;

    [ObservableProperty]
    bool _toolButtonVisible;

    // Bitwarden only: the sign-in panel.
    [ObservableProperty]
    bool _loginPanelVisible;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(BwUrlVisible))]
    string _bwServer = "bitwarden.com";

    [ObservableProperty]
    string _bwServerUrl = "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(LoginEnabled))]
    bool _loginWaiting;

    [ObservableProperty]
    string _loginText
        = "Bitwarden asks for your email, master password and two-step login code in a window of its own.";

    // Only more than one account makes the list worth asking about.
    [ObservableProperty]
    bool _accountPickVisible;

    [ObservableProperty]
    AccountChoice? _selectedAccount;

    // Replaceable so a test need not run a command: finding the tool, listing 1Password's accounts,
    // installing, and opening settings.
    internal Func<string, ToolFind> FindTool { get; set; } = ToolFinder.Find;
    internal Func<string, CancellationToken, Task<IReadOnlyList<OnePasswordAccount>>> ListAccounts { get; set; }
        = OnePassword.AccountsAsync;
    internal Func<string, System.IProgress<double>, CancellationToken, Task<ToolInstall>> Install { get; set; }
        = ToolInstaller.InstallAsync;
    internal Func<string?> OpenSettings { get; set; } = ToolFix.OpenSettings;

    // A test swaps in a Bitwarden sign-in it controls, so nothing here needs bitwarden.com.
    internal Func<Task<BitwardenLogin>?> LoginRunning { get; set; } = () => Bitwarden.LoginRunning;
    internal Func<string, Task<BitwardenLogin>> LogIn { get; set; } = Bitwarden.LogInAsync;

    partial void OnOtpSourceChanged(string value)
    {
        // ItemVisible follows OtpSource but isn't generated with it, so its change is raised here.
        OnPropertyChanged(nameof(ItemVisible));
        (OtpItemHint, OtpSourceHelp) = OtpSources.Describe(value);
        // Not awaited: each change of source restarts the search and silences the previous one.
        LookForToolAsync();
    }

    /// <param name="otpAccount">
    /// The 1Password account the login was saved against; kept as it is when the accounts are not listed.
    /// </param>
    internal AccountFormViewModel(
        string accountName, bool useOtp, bool edit,
        string otpSource, string otpItem, bool requireAll,
        string polId, string squareEnixId, string otpAccount)
    {
        // Adding always requires every detail; editing requires them only when requireAll asks for
        // everything again.
        _required = !edit || requireAll;
        _savedAccount = otpAccount;
        // A blank or placeholder account name is left out of the header.
        Header = !edit ? "Add account"
            : string.IsNullOrWhiteSpace(accountName) || AccountRules.IsPlaceholderName(accountName) ? "Edit account"
            : "Edit " + accountName;
        AgainVisible = requireAll;
        DetailsSaved = edit && !requireAll;
        _useOtp = useOtp;
        // A saved source outside Sources falls back to "" so the combo box never has to show a
        // value it doesn't list.
        _otpSource = Sources.Contains(otpSource) ? otpSource : "";
        _otpItem = otpItem ?? "";
        _polId = polId;
        _squareEnixId = squareEnixId;
        (OtpItemHint, OtpSourceHelp) = OtpSources.Describe(_otpSource);
        _tool = ToolFacts.ForSource(_otpSource);
    }

    public string Header { get; }

    // AgainVisible when an edit asks for everything again; DetailsSaved marks the hints of saved details.
    public bool AgainVisible { get; }
    public bool DetailsSaved { get; }

    /// <summary>
    /// Editing without requireAll, an empty ID box shows "PlayOnline ID (saved)", and typing
    /// anything drops the suffix.
    /// </summary>
    string Hint(string detail, bool typed) => !DetailsSaved || typed ? detail : detail + " (saved)";

    public string PolIdHint => Hint("PlayOnline ID", PolId.Length > 0);

    public string PolPasswordHint => Hint("PlayOnline password", PolPasswordTyped);

    public string SquareEnixIdHint => Hint("Square Enix ID", SquareEnixId.Length > 0);

    public string SquareEnixPasswordHint => Hint("Square Enix password", SquareEnixPasswordTyped);

    /// <summary>No item is asked for without a source.</summary>
    public bool ItemVisible => OtpSource.Length > 0;

    /// <summary>The address box is for a self-hosted server, chosen as an empty BwServer.</summary>
    public bool BwUrlVisible => BwServer == "";

    /// <summary>No second sign-in while one is waiting.</summary>
    public bool LoginEnabled => !LoginWaiting;

    /// <summary>
    /// The error stays hidden while the details are being checked.
    /// </summary>
    public bool ErrorVisible => ErrorText.Length > 0 && !Checking;
    public bool Editing => !Checking;

    internal void Start()
    {
        LookForToolAsync();
    }

    public void Close()
    {
        // Outstanding requests see their token cancelled and return without touching the panel.
        _toolWork.Cancel();
    }

    // Finds the tool, and then asks 1Password which accounts it is signed in to.
    internal async Task LookForToolAsync()
    {
        // Cancelled first so a find, listing, sign-in or install still running for the previous
        // source can't paint over this one.
        _toolWork.Cancel();
        // Reset to null, meaning "not listed", so ChosenAccount keeps the saved account until a
        // new listing arrives.
        _accounts = null;
        AccountPickVisible = false;
        _tool = ToolFacts.ForSource(OtpSource);
        ShowTool(ToolView.Hidden);
        var tool = _tool;
        if (tool == null)
            return;

        // The token is taken only after the early return, so a source with no tool just cancels
        // and hides the panel.
        var mine = _toolWork.Begin();
        ToolFind found;
        try
        {
            // Kept off the thread the window paints on; a find that throws is logged.
            found = await Task.Run(() => FindTool(tool));
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Looking for {Name}'s command-line tool failed", ToolFacts.Name(tool));
            return;
        }

        // The find result is disposed on every exit; its path is only used inside this block.
        using (found)
        {
            // The dialog may have closed or the source changed while the find ran on another
            // thread.
            if (mine.IsCancellationRequested)
                return;
            var path = found.Path;
            if (path == null)
            {
                ShowTool(ToolFix.ViewFor(found.State));
                return;
            }
            ShowTool(ToolView.Ready);
            // Only 1Password ("op") has accounts to list.
            if (tool != "op")
                return;

            IReadOnlyList<OnePasswordAccount> list;
            try
            {
                list = await ListAccounts(path, mine);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            // A listing can return normally even after the token was cancelled.
            if (mine.IsCancellationRequested)
                return;
            ShowAccounts(list);
        }
    }

    // More than one ID is what the dropdown is for; one (or knowing none) leaves the sign-in to say which it needs.
    internal void ShowAccounts(IReadOnlyList<OnePasswordAccount>? list)
    {
        _accounts = list;
        Accounts.Clear();
        // Null or a single account hides the picker, but _accounts still records it, so
        // ChosenAccount returns "" for one listed account.
        if (list is not { Count: > 1 })
        {
            AccountPickVisible = false;
            return;
        }
        foreach (var account in list)
            Accounts.Add(new AccountChoice(account.Id,
                account.Email.Length > 0 ? account.Url + " (" + account.Email + ")" : account.Url));
        // The saved account if it is listed, otherwise the first.
        SelectedAccount = Accounts.FirstOrDefault(i => i.Id == _savedAccount) ?? Accounts[0];
        AccountPickVisible = true;
    }

    // Shows the tool panel for the given state.
    internal void ShowTool(ToolView view)
    {
        _view = view;
        // No source means no tool; "" keeps the text and button lookups from getting null.
        var tool = _tool ?? "";
        ToolPanelVisible = view != ToolView.Hidden;
        ToolSpinnerVisible = view == ToolView.Installing;
        // Every view starts indeterminate; only reported install progress switches it to a bar.
        ToolSpinnerIndeterminate = true;
        ToolText = ToolFix.Text(view, tool);
        var button = ToolFix.Button(view, tool);
        // A view without a fix shows no button.
        ToolButtonLabel = button is { } fix ? ToolFix.Label(fix) : null;
        ToolButtonVisible = ToolButtonLabel != null;
        // The sign-in panel exists only for Bitwarden ("bw") once its tool has been found.
        LoginPanelVisible = view == ToolView.Ready && tool == "bw";
        if (!LoginPanelVisible)
            return;
        // A sign-in may still be running from before: watch it rather than start a second.
        var login = LoginRunning();
        if (login != null)
            WatchLoginAsync(login);
        else
            ShowLoginWaiting(false);
    }

    void ShowLoginWaiting(bool waiting)
    {
        LoginWaiting = waiting;
        LoginText = "Bitwarden asks for your email, master password and two-step login code in a window of its own.";
    }

    public async Task LogInToBitwardenAsync()
    {
        // Without a usable server address, ask for one first.
        var server = Bitwarden.Server(BwServer ?? "", BwServerUrl);
        if (server == null)
        {
            LoginText = "Enter the server's address, starting with https://";
            BitwardenUrlFocusRequested?.Invoke();
            return;
        }
        await WatchLoginAsync(LogIn(server));
    }

    // Waits for a sign-in and says how it ended.
    async Task WatchLoginAsync(Task<BitwardenLogin> login)
    {
        var mine = _toolWork.Begin();
        ShowLoginWaiting(true);
        BitwardenLogin outcome;
        try
        {
            // WaitAsync cancels only this wait, not the sign-in itself, which is why a later
            // ShowTool can find it through LoginRunning and watch it again.
            outcome = await login.WaitAsync(mine);
        }
        catch (OperationCanceledException)
        {
            return; // Dialog closed, or another request took over.
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Logging in to Bitwarden failed");
            // Any other failure is shown as "Bitwarden didn't log in." rather than thrown.
            outcome = BitwardenLogin.Failed;
        }
        if (mine.IsCancellationRequested)
            return; // Someone else asked in the meantime, and this request's panel isn't on screen.

        ShowLoginWaiting(false);
        if (outcome == BitwardenLogin.SignedIn)
        {
            // Signed in: look at the tool again.
            await LookForToolAsync();
            return;
        }
        // Otherwise only says how it ended.
        LoginText = outcome switch
        {
            BitwardenLogin.SignedIn => "Logged in to Bitwarden.",
            BitwardenLogin.AlreadyLoggedIn => "Bitwarden is already logged in.",
            BitwardenLogin.ServerRefused => "Bitwarden didn't accept that server address.",
            BitwardenLogin.NoAnswer => "Bitwarden didn't answer.",
            _ => "Bitwarden didn't log in.",
        };
    }

    // Installs the tool, or when it is present, opens its settings.
    public Task PressToolButton()
    {
        // Every view other than Present, such as a missing or failed tool, offers installing.
        if (_view != ToolView.Ready)
            return InstallAsync();
        var said = OpenSettings();
        if (said != null)
            ToolText = said;
        return Task.CompletedTask;
    }

    // Installs the tool with progress shown, then looks for it again.
    async Task InstallAsync()
    {
        var tool = _tool;
        if (tool == null)
            return;
        var mine = _toolWork.Begin();
        ShowTool(ToolView.Installing);
        var progress = new Progress<double>(f =>
        {
            // Progress<T> posts its reports to the thread that created it, so one can arrive after
            // the dialog closed or another request began.
            if (mine.IsCancellationRequested || _view != ToolView.Installing)
                return; // A download reporting after it was asked about again, or cancelled, is nothing to paint on top.
            ToolSpinnerIndeterminate = false;
            // Reports are fractions: 0.42 shows as 42.
            ToolProgress = f * 100;
        });
        ToolInstall result;
        try
        {
            result = await Install(tool, progress, mine);
        }
        catch (OperationCanceledException)
        {
            return; // Closed or asked again while the installer ran: nothing here still wants its outcome.
        }
        // The installer may return normally after the token was cancelled.
        if (mine.IsCancellationRequested)
            return; // Closed while the installer ran: its notice has nowhere to go.
        // Installed is followed by a new search so the panel gets the tool's path, and for
        // 1Password its accounts; any other result maps to its own view.
        if (result == ToolInstall.Installed)
            await LookForToolAsync();
        else
            ShowTool(ToolFix.ViewFor(result));
    }

    public AccountFormOutcome TrySave(string polPassword, string squareEnixPassword)
    {
        // IDs are trimmed; the PlayOnline ID is upper-cased.
        var polId = PolId.Trim().ToUpperInvariant();
        var squareEnixId = SquareEnixId.Trim();
        var problem = AccountRules.CheckForm(_required, polId, polPassword, squareEnixId, squareEnixPassword,
            UseOtp, OtpSource, OtpItem);
        if (problem != null)
        {
            ErrorText = problem.Text;
            FocusRequested?.Invoke(problem.Field);
            return new AccountFormOutcome(null, problem);
        }
        var dialogResult = new AccountDialogResult(
            polId, polPassword, squareEnixId, squareEnixPassword,
            UseOtp, OtpSource, OtpSource.Length > 0 ? OtpItem.Trim() : "", ChosenAccount());
        return new AccountFormOutcome(dialogResult, null);
    }

    // Only 1Password with several listed accounts names the selected one; without the list, the saved account stays.
    internal string ChosenAccount()
    {
        if (OtpSource != "1password")
            return "";
        // A list of more than one account with a pick gives the pick's id; a list of one gives "";
        // no list at all keeps the saved account.
        return _accounts != null
            ? _accounts.Count > 1 && SelectedAccount is { } picked ? picked.Id : ""
            : _savedAccount;
    }
}

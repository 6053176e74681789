using System.Windows;
using Provenance.Wpf.Controls;
using Provenance.Wpf.ViewModels.Main;
using Provenance.Wpf.ViewModels.Dialogs;
using Provenance.Common.Login;
using MessageBox = System.Windows.MessageBox;
using PasswordBox = System.Windows.Controls.PasswordBox;
using TextBox = System.Windows.Controls.TextBox;

namespace Provenance.Wpf.Views.Dialogs;

/// <summary>
/// Add a PlayOnline account, or edit one: the PlayOnline ID and password, the Square Enix ID and
/// password to log in with, and where the one-time passcode comes from.
/// </summary>
public partial class AccountDialog : AppWindow
{
    /// <summary>
    /// Set only by Save, once the details have passed the check (or there was no check to run).
    /// </summary>
    public AccountDialogResult Result { get; private set; }

    // The form the layout binds to
    internal AccountFormViewModel Form { get; }

    // How Save checks the details really log in -- null to keep them without checking
    private readonly AccountChecker _check;
    /// <summary>
    /// Non-null only while a check is running, so a cancel can reach it.
    /// </summary>
    private CancellationTokenSource? _checkCts;

    internal AccountDialog(string accountName, bool useOtp, bool edit,
        string otpSource, string otpItem, bool requireAll, string polId, string squareEnixId, string otpAccount,
        AccountChecker? check = null)
    {
        _check = check;
        InitializeComponent();
        Form = new AccountFormViewModel(accountName, useOtp, edit, otpSource, otpItem, requireAll, polId, squareEnixId, otpAccount);
        DataContext = Form;

        Closed += (_, _) =>
        {
            // Clear the password boxes and let the form close down
            PolPasswordBox.Clear();
            SquareEnixPasswordBox.Clear();
            Form.Close();
        };
        // Only whether anything was typed goes to the form; the passwords stay in their boxes
        // until Save reads them.
        PolPasswordBox.PasswordChanged += (_, _) => Form.PolPasswordTyped = PolPasswordBox.SecurePassword.Length > 0;
        SquareEnixPasswordBox.PasswordChanged += (_, _) => Form.SquareEnixPasswordTyped = SquareEnixPasswordBox.SecurePassword.Length > 0;
        Form.FocusRequested += field => FieldBox(field).Focus();
        Form.BitwardenUrlFocusRequested += () => BwServerUrlBox.Focus();

        // Once shown, focus the password box when the ID is already known, the ID box otherwise
        Loaded += (_, _) => (polId.Length > 0 ? (System.Windows.UIElement)PolPasswordBox : PolIdBox).Focus();

        // Closing while a check is running cancels the check instead
        Closing += (_, e) =>
        {
            // The close is not retried once the check ends, so the player has to close again.
            if (!Form.Checking) return;
            e.Cancel = true;
            CancelCheck();
        };

        // Started last, so that anything it raises already reaches the handlers attached above.
        Form.Start();
    }

    /// <summary>
    /// Adds a Provenance account (or edits one), and returns the result once Save was pressed and
    /// (with <paramref name="check"/>) the details were accepted as logging in -- or returns
    /// null if the dialog was cancelled instead.
    ///
    /// With <paramref name="check"/>, Save tries the details before accepting them, and keeps the
    /// dialog open (showing what failed) if they don't log in.
    /// </summary>
    public static AccountDialogResult? Show(Window owner, string accountName, bool useOtp, bool edit,
        string otpSource = "", string otpItem = "", bool requireAll = false,
        string polId = "", string squareEnixId = "", string otpAccount = "", AccountChecker? check = null)
    {
        var form = new AccountDialog(accountName, useOtp, edit, otpSource, otpItem, requireAll, polId, squareEnixId, otpAccount, check);
        // Only Save sets DialogResult to true, so a cancelled or closed dialog returns null.
        return form.ShowDialogOver(owner) == true ? form.Result : null;
    }

    private async void OnSave(object sender, RoutedEventArgs e)
    {
        // Also guards against Enter pressing the default Save button again mid-check.
        if (Form.Checking) return; // still checking
        var outcome = Form.TrySave(PolPasswordBox.Password, SquareEnixPasswordBox.Password);
        // A null Result means the form didn't accept the details, and the dialog stays open.
        var typed = outcome.Result; if (typed is null) return;
        // Without a checker the details are kept untried.
        if (_check is not null && !await Passes(typed)) return;

        Result = typed;
        // Cleared only after Result has taken the passwords.
        PolPasswordBox.Clear();
        SquareEnixPasswordBox.Clear();
        DialogResult = true;
    }

    /// <summary>
    /// Runs <paramref name="typed"/> through <see cref="_check"/>, shows that the check is running
    /// while it's going, and returns whether the details were accepted -- false (with what went
    /// wrong shown instead) if they weren't, or if the check couldn't be run at all.
    /// </summary>
    private async Task<bool> Passes(AccountDialogResult typed)
    {
        // The local copy keeps the finally disposing this check's source even after the field is
        // cleared.
        var cts = _checkCts = new CancellationTokenSource();
        AccountCheckAnswer answer;
        try
        {
            Form.ErrorText = "";
            Form.CheckText = "Verifying your account information...";
            Form.Checking = true;
            // A cancelled check gives no problem text, so nothing is shown and the dialog just
            // stays open.
            try { answer = await _check!(typed, cts.Token); }
            catch (OperationCanceledException) { answer = new AccountCheckAnswer(false, null); }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "Checking the account details failed");
                answer = new AccountCheckAnswer(false, "Provenance couldn't check these details. Try again.");
            }

            // Cleared before the finally disposes the source, so a cancel never reaches a disposed
            // one.
            _checkCts = null;
            Form.Checking = false;
            if (answer.Problem is { } problem)
            {
                Form.ErrorText = problem;
                PolPasswordBox.Focus();
            }
            return answer.Finish;
        }
        finally { cts.Dispose(); }
    }

    /// <summary>
    /// Checking stays true until the check returns, so Cancel or Close pressed again only calls
    /// this again.
    /// </summary>
    private void CancelCheck()
    {
        Form.CheckText = "Cancelling...";
        _checkCts?.Cancel();
    }

    /// <summary>
    /// Any field not listed falls through to the item box.
    /// </summary>
    private System.Windows.Controls.Control FieldBox(AccountField field) => field switch
    {
        AccountField.PolId => PolIdBox,
        AccountField.PolPassword => PolPasswordBox,
        AccountField.SquareEnixId => SquareEnixIdBox,
        AccountField.SquareEnixPassword => SquareEnixPasswordBox,
        _ => OtpItemBox
    };

    private void OnToolButton(object sender, RoutedEventArgs e) =>
        Form.PressToolButton();

    /// <summary>
    /// The task is discarded, not awaited.
    /// </summary>
    private void OnBitwardenLogin(object sender, RoutedEventArgs e) => _ = Form.LogInToBitwardenAsync();

    /// <summary>Cancels a running check, or else clears the passwords and closes the dialog</summary>
    private void OnCancel(object sender, RoutedEventArgs e)
    {
        if (Form.Checking) { CancelCheck(); return; }
        PolPasswordBox.Clear();
        SquareEnixPasswordBox.Clear();
        DialogResult = false;
    }
}

using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using Provenance.Common.Otp;

namespace Provenance.Wpf.ViewModels.Dialogs;
/// <summary>
/// A newer request cancels the last, so of two overlapping lookups only the one asked for last stands.
/// </summary>
internal sealed class LatestOnly {
    private CancellationTokenSource? _last;

    public CancellationToken Begin() {
        // Cancels before disposing, so whoever holds the old token sees it cancelled rather than
        // left hanging.
        Cancel();
        _last?.Dispose();
        return (_last = new CancellationTokenSource()).Token;
    }

    public void Cancel() => _last?.Cancel();
}
/// <summary>
/// The two-factor prompt at sign-in. Holds where it's at rather than the window: finds the code or knows why it couldn't, and keeps the
/// player's own attempt over one found later.
/// </summary>
public sealed partial class OtpPromptViewModel : ObservableObject {
    // The whole lookup, given the master password when one's been typed.
    internal Func<string?, CancellationToken, Task<OtpFetchResult>> Fetch { get; set; }

    internal Func<string, CancellationToken, Task<ToolInstall>> Install { get; set; }
        = (tool, ct) => ToolInstaller.InstallAsync(tool, null, ct);
    internal Func<string?> OpenSettings { get; set; } = ToolFix.OpenSettings;
    internal Func<string, string, Task<bool>> WasUsed { get; set; } = OtpReuse.WasUsedAsync;
    internal Func<string, string, Task<string?>> MarkUsed { get; set; } = OtpReuse.MarkUsedAsync;
    internal Func<string, Task> Unmark { get; set; } = OtpReuse.UnmarkAsync;
    internal Func<int, CancellationToken, Task> WaitForNextCode { get; set; }
        = (seconds, ct) => Task.Delay(TimeSpan.FromSeconds(seconds), ct);

    private readonly string _source;
    private readonly string _reuseKey;
    private readonly Func<bool> _isShowing;
    private readonly LatestOnly _fetch = new();

    private bool _closed;
    private OtpFix _fix;
    private string? _code;

    /// <summary>
    /// The code, typed or found. Null until one's been taken.
    /// </summary>
    public string? Code => _code;
    internal OtpFix Fix => _fix;
    // What an installation was invoked for, so that Retry can run it again without the window having to say which tool it was about.
    private string? _installTool;

    // What the Problem step's button is labelled with.
    private string? _problemLabel;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PanelVisible))]
    [NotifyPropertyChangedFor(nameof(MasterVisible))]
    [NotifyPropertyChangedFor(nameof(RetryLabel))]
    private OtpStep _step;

    [ObservableProperty]
    private bool _spinnerVisible;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanSubmit))]
    private bool _checking;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ErrorVisible))]
    private string? _errorText;

    [ObservableProperty]
    private string _sourceText = "";

    public bool CanSubmit => !Checking;
    public bool PanelVisible => Step != OtpStep.Typing;
    public bool MasterVisible => Step == OtpStep.NeedsPassword;
    public string? RetryLabel => Step is OtpStep.Problem ? _problemLabel : null;
    public bool ErrorVisible => ErrorText is not null;

    public event Action<string>? Fill;
    public event Action? ClearBoxes;
    public event Action? FocusFirstBox;
    public event Action? FocusEmptyBox;
    public event Action? FocusMaster;
    public event Action<string>? Finished;

    public OtpPromptViewModel(string source, string item, string account, string reuseKey, string squareEnixId, Func<bool> isShowing) {
        _source = source;
        _reuseKey = reuseKey;
        _isShowing = isShowing;
        Fetch = (masterPassword, ct) => OtpSources.FetchAsync(source, item, account, squareEnixId, masterPassword, ct);
    }

    /// <summary>
    /// "123456" passes; "12345", "12345a" and digits from other scripts don't.
    /// </summary>
    private static bool IsSixDigits(string? s)
        => s is { Length: 6 } && s.All(char.IsAsciiDigit);

    /// <summary>
    /// Looks straight away when the account has somewhere to look, without the player doing anything first. An account that's only ever
    /// answered by hand has nothing to ask.
    /// </summary>
    public void Start() {
        // An empty source means the prompt stays at Typing and the player enters the code.
        if (_source.Length > 0) {
            _ = FetchAsync(null);
        }
    }

    // The check or acceptance still running, which a fetched code waits on before it's filled in.
    private Task _inFlight = Task.CompletedTask;

    /// <summary>
    /// Accept what the player's typed. Ignored while a check is running or once a code's been taken, and refused when it isn't six digits.
    /// </summary>
    public Task SubmitAsync(string? typed) {
        // Checking is set synchronously when a check or fetched acceptance starts, so a second
        // press can't start another.
        if (Checking || _code is not null) {
            return Task.CompletedTask;
        }
        if (!IsSixDigits(typed)) {
            ShowError("Enter all 6 digits.");
            FocusEmptyBox?.Invoke();
            return Task.CompletedTask;
        }
        // Kept so a code fetched meanwhile waits for this check rather than filling the boxes over
        // it.
        return _inFlight = CheckTypedAsync(typed!);
    }

    private async Task CheckTypedAsync(string typed) {
        SetChecking(true);
        try {
            // The window can be closed while the check is still running.
            if (_reuseKey.Length > 0 && await WasUsed(_reuseKey, typed)) {
                if (!_closed) {
                    ShowCodeUsed();
                }
                return;
            }
            await AcceptAsync(typed);
        } finally {
            SetChecking(false);
        }
    }

    // Holds Checking while the fetched code is being marked used.
    private async Task AcceptFetchedAsync(string code) {
        SetChecking(true);
        try {
            await AcceptAsync(code);
        } finally {
            SetChecking(false);
        }
    }

    internal void SetChecking(bool value) {
        Checking = value;
        // Only starting a check clears the error, so one shown during the check outlives the end
        // of it.
        if (value) {
            ErrorText = null;
        }
    }

    internal void ShowCodeUsed() {
        ClearBoxes?.Invoke();
        ShowError("That code was just used for another account. Wait for the next one (it can take up to 30 seconds).");
        FocusFirstBox?.Invoke();
    }

    public void ShowError(string text) => ErrorText = text;
    public void ClearError() => ErrorText = null;
    /// <summary>
    /// The window is going away: nothing still running should act on it, and a code being accepted as it goes is given back.
    /// </summary>
    public void Close() {
        _closed = true;
        _fetch.Cancel();
    }

    // ---------------- accepting the code ----------------

    // Marks the code used before handing it on, so whatever asks next sees it's been taken; if the window closed meanwhile, the mark is
    // taken back.
    private async Task AcceptAsync(string code) {
        if (_closed) {
            return;
        }
        string? token = null;
        if (_reuseKey.Length > 0) {
            token = await MarkUsed(_reuseKey, code);
        }
        // Checked again after the mark, since the window can close while it's awaited.
        if (_closed) {
            if (token is not null) {
                await Unmark(token);
            }
            return;
        }
        // Set before Finished so handlers already see Code.
        _code = code;
        Finished?.Invoke(code);
    }

    // ---------------- fetching the code ----------------

    private async Task FetchAsync(string? masterPassword) {
        string name = OtpSources.Name(_source);
        Step = OtpStep.Fetching;
        SpinnerVisible = true;
        _installTool = null;
        SourceText = _source == "1password"
            ? "Getting the code from 1Password. Confirm with Windows Hello when it asks."
            : $"Getting the code from {name}...";
        // Any earlier fetch or install loses its token here.
        var mine = _fetch.Begin();

        var r = await Fetch(masterPassword, mine);

        // A code already used for another account is waited out, up to three times, for the next one.
        int tries = 0;
        // At most three waits, so at most four fetches in all; tries is compared only after
        // WasUsed has answered.
        while (r.Code is { } again && _reuseKey.Length > 0 && await WasUsed(_reuseKey, again) && tries < 3) {
            if (!_isShowing() || mine.IsCancellationRequested) {
                return;
            }
            Step = OtpStep.WaitingForNextCode;
            SourceText = $"The code from {name} was just used for another account. Waiting for the next code...";
            try {
                await WaitForNextCode(OtpReuse.SecondsToNextCode(), mine);
            } catch (OperationCanceledException) {
                return;
            }
            r = await Fetch(null, mine);
            tries++;
        }

        // A code the player got accepted while this ran wins over the fetched one.
        if (!_isShowing() || _code is not null) {
            return;
        }
        if (mine.IsCancellationRequested) {
            return;
        }

        SpinnerVisible = false;

        // Checked again because the loop can stop at three tries with the code still used.
        if (r.Code is { } c && !(_reuseKey.Length > 0 && await WasUsed(_reuseKey, c))) {
            try {
                // If the player's typed code is being checked, waits; should it be accepted, _code
                // is set and the fetched code is dropped below.
                await _inFlight.WaitAsync(mine);
            } catch (OperationCanceledException) {
                return;
            }
            if (!_isShowing() || _closed || _code is not null || mine.IsCancellationRequested) {
                return;
            }
            Fill?.Invoke(c);
            SourceText = $"Got the code from {name}.";
            Step = OtpStep.Accepting;
            // AcceptFetchedAsync sets Checking before its first await, so a typed Submit in
            // between is ignored.
            _inFlight = AcceptFetchedAsync(c);
            await _inFlight;
            return;
        }
        if (r.Code is not null) {
            // Fix None makes Retry fall to its default, which fetches again.
            r = r with { Code = null, Problem = $"{name} kept giving a code that's already been used.", Fix = OtpFix.None };
        }
        ShowProblem(r.Problem ?? "", r.Fix, r.Tool);
    }

    // Shows why there's no code, and what the button offers to do about it.
    internal void ShowProblem(string text, OtpFix fix, string? tool = null, string? label = null) {
        SpinnerVisible = false;
        SourceText = text;
        _fix = fix;
        _installTool = tool;
        // The password box replaces the button here, so the label is left as it was.
        if (fix is OtpFix.MasterPassword) {
            Step = OtpStep.NeedsPassword;
            if (_isShowing()) {
                FocusMaster?.Invoke();
            }
            return;
        }
        _problemLabel = label ?? ToolFix.Label(fix);
        Step = OtpStep.Problem;
        // The label isn't observable, and setting Step to Problem when it already is raises
        // nothing.
        OnPropertyChanged(nameof(RetryLabel));
    }

    // What the Problem step's button does, by the fix it offers.
    public void Retry() {
        switch (_fix) {
            // InstallTool without a remembered tool falls through to fetching again.
            case OtpFix.Install when _installTool is { } tool:
                _ = InstallAsync(tool);
                break;
            case OtpFix.OpenOnePasswordSettings:
                // OpenSettings may return text to show; with none the current text stays. Fix None
                // lets the next Retry fetch.
                ShowProblem(OpenSettings() ?? SourceText, OtpFix.None);
                break;
            case OtpFix.TypeInstead:
                Step = OtpStep.Typing;
                FocusFirstBox?.Invoke();
                break;
            default:
                _ = FetchAsync(null);
                break;
        }
    }

    /// <summary>
    /// Takes the master password the source asked for: an empty one is ignored, anything else has the code asked for again with it.
    /// </summary>
    public void Unlock(string masterPassword) {
        if (masterPassword.Length > 0) {
            _ = FetchAsync(masterPassword);
        }
    }

    // ---------------- installing a missing tool ----------------

    private async Task InstallAsync(string tool) {
        // Shares the fetch's LatestOnly, so an install and a fetch cancel each other, and Close
        // cancels both.
        var mine = _fetch.Begin();
        Step = OtpStep.Installing;
        SpinnerVisible = true;
        SourceText = ToolTexts.Downloading(tool);

        ToolInstall result;
        try {
            result = await Install(tool, mine);
        } catch (OperationCanceledException) {
            return;
        }

        // A cancelled install, a closed window or a code already taken leaves the step as it
        // stands.
        if (!_isShowing() || _code is not null || mine.IsCancellationRequested) {
            return;
        }
        if (result is ToolInstall.Installed) {
            _ = FetchAsync(null);
        } else if (result is ToolInstall.NotSupported) {
            // No build of the tool fits this Windows, so no press of Retry will be different.
            ShowProblem(ToolTexts.Result(tool, result), OtpFix.TypeInstead);
        } else {
            // Any other result keeps InstallTool and the tool, so Retry installs again, under the
            // label None gives.
            ShowProblem(ToolTexts.Result(tool, result), OtpFix.Install, tool,
                ToolFix.Label(OtpFix.None));
        }
    }
}

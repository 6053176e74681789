using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Provenance.Common.Game;
using Provenance.Common.Game.ThirdParty;
using Provenance.Common.Settings;
using Provenance.Wpf.Services;
using Provenance.Wpf.ViewModels.Shared;
using Serilog;

namespace Provenance.Wpf.ViewModels.Settings;

/// <summary>
/// The backups page: the switch that backs up the game settings, the folder they go into, and the
/// backups already there, newest first, each with restore in plain words.
///
/// A reload that finds the same backups leaves the rows and their buttons where they are.
/// </summary>
public partial class BackupSettings : ObservableObject
{
    /// <summary>The text of the title of a backup that is no longer in the folder, when someone asks to restore it.</summary>
    public const string GoneText = "That backup isn't in the folder any more, so nothing was restored.";

    /// <summary>The text of the line that says there are no backups yet. One line, below the loading marker.</summary>
    public const string NoBackupsText = "There aren't any backups in this folder yet.";

    private readonly IDialogs _dialogs;
    private readonly ISettingsService _settings;
    private readonly SettingsContext _context;

    [ObservableProperty]
    private bool _backupGameSettings;

    [ObservableProperty]
    private string _backupFolder = "";

    /// <summary>Whether the backups have been read at least once, so the empty note is not shown over the loading marker.</summary>
    [ObservableProperty]
    private bool _listed;

    /// <summary>What is written under the folder, when restoring is blocked for a reason the rules name. Null when it is allowed.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanRestoreNow))]
    private string? _restoreNote;

    /// <summary>
    /// Either this flag or BackingUp switches off all three commands, so a backup and a restore
    /// never overlap from this page.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(RestoreFromCommand), nameof(RestoreFromFileCommand), nameof(BackUpNowCommand)), NotifyPropertyChangedFor(nameof(CanRestoreNow), nameof(CanBackUpNow))]
    private bool _restoringBackup;

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(RestoreFromCommand), nameof(RestoreFromFileCommand), nameof(BackUpNowCommand)), NotifyPropertyChangedFor(nameof(CanRestoreNow), nameof(CanBackUpNow))]
    private bool _backingUp;

    /// <summary>The text told when backing up now is not offered, because more than one launcher is running.</summary>
    public const string BackUpBlockedText = "You can back up once Provenance has finished starting your accounts.";

    /// <summary>What is written under the backup buttons, when making a backup is blocked by more than one launcher running. Null when it is allowed.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanBackUpNow))]
    private string? _backUpNote;

    private const string RestoreTitle = "Restore game settings";
    private const string RestoreFailedTitle = "Couldn't restore the backup";
    private const string BackUpFailedTitle = "Couldn't back up your game settings";

    /// <summary>Counts the reads, so a refresh that has been passed by a newer one is thrown away instead of shown.</summary>
    private int _reads;

    /// <summary>The folder the backups go into when none is typed.</summary>
    public string DefaultBackupFolder => GameSettingsBackup.DefaultFolder;

    /// <summary>The outcome of reading the folder, for the line that says there is nothing in it.</summary>
    public bool Empty => Listed && Items.Count == 0;

    /// <summary>The backups in the folder, newest first.</summary>
    public ObservableCollection<BackupRow> Items { get; } = new();

    /// <summary>The outcome of the backup folder.</summary>
    public StatusLine BackupStatus { get; } = new();

    /// <summary>What a backup or a restore is saying: the button is switched off while it runs, so this is the only word of it.</summary>
    public StatusLine ActionStatus { get; } = new();

    /// <summary>Swaps in something to watch while the tests run.</summary>
    internal Action<string> ShowBackupFolderForTest { get; set; } = Explorer.ShowFolder;

    /// <summary>The read in flight, for the tests.</summary>
    internal Task Listing { get; private set; } = Task.CompletedTask;

    /// <summary>Lists the backups: swapped out by the tests.</summary>
    internal Func<string, IReadOnlyList<BackupInfo>> ListBackups { get; set; } = GameSettingsBackup.List;

    /// <summary>Whether backing up now is offered.</summary>
    public bool CanBackUpNow => BackUpNote == null && !RestoringBackup && !BackingUp;

    /// <summary>Restoring a backup writes into the game's shared settings, which the game keeps in memory while it runs, so the buttons are switched off while it does.</summary>
    public bool CanRestoreNow => RestoreNote == null && !RestoringBackup && !BackingUp;

    /// <summary>The backup in flight, for the tests.</summary>
    internal Task BackingUpNow { get; private set; } = Task.CompletedTask;

    /// <summary>The restore in flight, for the tests.</summary>
    internal Task Restoring { get; private set; } = Task.CompletedTask;

    /// <summary>Makes the page from the saved settings.</summary>
    internal BackupSettings(IDialogs dialogs, ISettingsService settings, SettingsContext context)
    {
        _dialogs = dialogs;
        _settings = settings;
        _context = context;
        // These set the fields, not the properties, so the change handlers don't run: building the
        // page saves nothing and starts no read.
        _backupGameSettings = settings.Current.BackupGameSettings;
        _backupFolder = settings.Current.BackupFolder;
    }

    /// <summary>Reads the backups, off the thread that asked: the folder can be somewhere slow.</summary>
    public Task Reload()
    {
        RefreshRestoreNote();
        // Listing always holds the newest read, even when an older one is still finishing.
        return Listing = ReloadAsync();
    }

    private async Task ReloadAsync()
    {
        // Each read takes a number before it awaits. A read that finishes after a newer one has
        // started is dropped: if reads 1 and 2 overlap and read 1 ends last, it holds 1 while the
        // count is 2.
        int mine = ++_reads;
        string folder = GameSettingsBackup.FolderOrDefault(_settings.Current.BackupFolder);
        IReadOnlyList<BackupInfo> infos;
        try
        {
            // A folder that can't be listed counts as an empty folder. The failure goes only to
            // the log, so the page shows the empty note rather than an error.
            infos = await Task.Run(() => ListBackups(folder));
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Could not list the backups in {Folder}", folder);
            infos = [];
        }

        if (mine != _reads)
        {
            return;
        }

        // A reload that finds the same backups keeps the rows: the buttons and their focus stay.
        if (!Items.Select(r => (r.Info.Path, r.Info.CreatedUtc, r.Info.Characters, r.Info.Files))
            .SequenceEqual(infos.Select(i => (i.Path, i.CreatedUtc, i.Characters, i.Files))))
        {
            // SequenceEqual cares about order, so the same backups in a new order also rebuild the
            // rows.
            Items.Clear();
            foreach (BackupInfo info in infos)
            {
                Items.Add(new BackupRow(info));
            }
        }

        Listed = true;
        // Empty is worked out from Listed and Items, and neither raises its change, so it is
        // raised here by hand.
        OnPropertyChanged(nameof(Empty));
    }

    /// <summary>Checks again for a screen that is being opened, so the line says whether restoring is allowed now.</summary>
    public void RefreshRestoreNote()
    {
        ApplyNotes(_context.GameRunning());
    }

    internal async Task RefreshRestoreNoteAsync()
    {
        // The game is checked off the calling thread. The notes are set after the await.
        ApplyNotes(await Task.Run(_context.GameRunning));
    }

    private void ApplyNotes(bool gameRunning)
    {
        RestoreNote = RestoreBlocked(gameRunning);
        BackUpNote = _context.MultiRunning() ? BackUpBlockedText : null;
    }

    [RelayCommand]
    private void BrowseBackupFolder()
    {
        if (_dialogs.PickFolder("Choose a folder for your game settings backups") is { } folder)
        {
            BackupFolder = folder;
        }
    }

    [RelayCommand]
    private void OpenBackupFolder()
    {
        string folder = GameSettingsBackup.FolderOrDefault(_settings.Current.BackupFolder);
        try
        {
            // A share that doesn't answer is turned down before Windows is asked to open the folder.
            if (ThirdPartyHooks.Usable(folder) is null)
            {
                // This goes to the general handler below, so a share that doesn't answer shows the
                // same message as Windows failing to open the folder.
                throw new IOException("The share doesn't answer.");
            }
            if (!Directory.Exists(folder))
            {
                // A folder that doesn't exist yet is made under a hold. The hold is let go at the
                // end of this block, before the folder is shown. A null hold is reported as a
                // folder that goes through a link.
                string folderNow = folder;
                using var _ = GameSettingsBackup.HoldFolder(folder) ?? throw new BackupFolderLinkedException(folderNow);
            }

            ShowBackupFolderForTest(folder);
        }
        catch (BackupFolderLinkedException)
        {
            BackupStatus.Fail("Your backups folder goes through a link to somewhere else, so Provenance won't make it. Choose another folder.");
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Could not open the backups folder {Folder}", folder);
            BackupStatus.Fail("Windows couldn't open that folder.");
        }
    }

    /// <summary>The thing in the way of restoring, by the rules the core names.</summary>
    internal string? RestoreBlocked() => RestoreBlocked(_context.GameRunning());

    private string? RestoreBlocked(bool gameRunning)
    {
        if (!gameRunning)
        {
            // Only the first reason is shown. A running game comes before being logged in, and
            // being logged in comes before accounts still starting.
            return _context.LoggedIn() ? "You can restore a backup once you're logged out of PlayOnline."
                : _context.MultiRunning() ? "You can restore a backup once Provenance has finished starting your accounts."
                : null;
        }

        return "FINAL FANTASY XI is running, and it would write over the restored settings when you log out. Close the game, then restore the backup.";
    }

    /// <summary>
    /// The notes aren't part of CanExecute. The button stays on while a note shows, so the restore
    /// checks again when it starts.
    /// </summary>
    private bool CanRestore() => !RestoringBackup && !BackingUp;

    [RelayCommand(CanExecute = nameof(CanBackUp))]
    private Task BackUpNow() => BackingUpNow = BackUpNowAsync();

    /// <summary>
    /// Like restoring, this only blocks while another action runs. BackUpNowAsync checks again for
    /// more than one launcher.
    /// </summary>
    private bool CanBackUp() => !RestoringBackup && !BackingUp;

    private async Task BackUpNowAsync()
    {
        if (_context.MultiRunning())
        {
            // Said plainly, so a request that got here even with the button switched off never quietly does nothing.
            _dialogs.Error(BackUpFailedTitle, BackUpBlockedText);
            return;
        }

        LauncherSettings current = _settings.Current;
        // The test hook comes first, then the detected region. Null from both means the game isn't
        // installed.
        BackupSources? sources = RestoreSourcesForTest is { } fromSources ? fromSources(current)
            : _settings.DetectedRegion is { } region ? GameBackupPolicy.SourcesFor(current, region)
            : null;
        if (sources is null)
        {
            _dialogs.Error(BackUpFailedTitle, "FINAL FANTASY XI isn't installed on this PC, so there's nothing to back up.");
            return;
        }

        string folder = GameSettingsBackup.FolderOrDefault(current.BackupFolder);
        // Set only after the checks that can return early, so those paths never need to turn it
        // off. Setting it switches off all three commands.
        BackingUp = true;
        ActionStatus.Show("Backing up your game settings...");
        try
        {
            // Off the thread that asked: the shared settings are read before the copy.
            (bool ok, string message) = await Task.Run(() => GameBackupPolicy.BackUpNow(sources, folder));
            if (ok)
            {
                // A success message stays for eight seconds. A failure clears the line and is
                // shown in a dialog.
                ActionStatus.Show(message, TimeSpan.FromSeconds(8));
            }
            else
            {
                ActionStatus.Clear();
                _dialogs.Error(BackUpFailedTitle, message);
            }
        }
        finally
        {
            BackingUp = false;
            // Runs after success or failure, so the list matches whatever is in the folder now.
            await Reload();
        }
    }

    [RelayCommand(CanExecute = nameof(CanRestore))]
    private Task RestoreFrom(BackupRow row) => Restoring = row is null ? Task.CompletedTask : RestoreBackupAsync(row.Info.Path);

    [RelayCommand(CanExecute = nameof(CanRestore))]
    private Task RestoreFromFile() => Restoring = RestoreBackupAsync(null);

    private async Task RestoreBackupAsync(string? zip)
    {
        // Racing the game into starting while the dialog is open must not write the settings into a running game,
        // and racing the last other launcher out must not write them without the backup first.
        if (RestoreBlocked() is { } tooSoon)
        {
            _dialogs.Error(RestoreFailedTitle, tooSoon);
            return;
        }

        LauncherSettings current = _settings.Current;
        BackupSources? sources = RestoreSourcesForTest is { } fromSources ? fromSources(current)
            : _settings.DetectedRegion is { } region ? GameBackupPolicy.SourcesFor(current, region)
            : null;
        if (sources is null)
        {
            _dialogs.Error(RestoreFailedTitle, "FINAL FANTASY XI isn't installed on this PC, so there's nowhere to restore the backup to.");
            return;
        }

        string folder = GameSettingsBackup.FolderOrDefault(current.BackupFolder);

        // A row offers its own backup; the other way in picks one, starting in the folder the backups go into.
        BackupInfo info;
        // A null zip means the request came from the file button. Cancelling the picker returns
        // before anything is checked.
        if (zip is null)
        {
            string? picked = _dialogs.PickFile("Choose a backup to restore", "Game settings backups|FINAL FANTASY XI settings *.zip", folder);
            if (picked is null)
            {
                return;
            }

            zip = picked;
        }

        try
        {
            info = GameSettingsBackup.Check(zip);
        }
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException || !File.Exists(zip))
        {
            // The list named a file, and the file is not there any more.
            Log.Warning(ex, "Restore: {Zip} has gone", zip);
            _dialogs.Error(RestoreFailedTitle, GoneText);
            await Reload();
            return;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Restore: {Zip} isn't a backup that can be restored", zip);
            _dialogs.Error(RestoreFailedTitle, ex is NotABackupException
                ? "That file isn't one of Provenance's game settings backups, or it's damaged, so nothing was restored."
                : "Windows couldn't open that file, so nothing was restored.");
            return;
        }

        // Declining returns before RestoringBackup is set, so the buttons were never switched off.
        if (!_dialogs.Confirm(RestoreTitle, $"Restore the backup made on {GameBackupPolicy.When(info)}? Every character in it gets the settings and macros from it back, over the ones they have now. Characters that aren't in it keep theirs. Provenance backs up your current settings first, so you can go back to them by restoring that backup.", "RESTORE"))
        {
            return;
        }

        RestoringBackup = true;
        ActionStatus.Show("Restoring your game settings...");
        try
        {
            // Off the thread that asked: the backup is read, the backup of what is restored over is written first.
            (bool ok, string message) = await Task.Run(() => GameBackupPolicy.Restore(zip, info, sources, folder, RestoreBlocked));
            // Cleared before the dialog: the dialog carries the outcome.
            ActionStatus.Clear();
            if (ok)
            {
                _dialogs.Info(RestoreTitle, message);
            }
            else
            {
                _dialogs.Error(RestoreFailedTitle, message);
            }
        }
        finally
        {
            RestoringBackup = false;
            await Reload();
        }
    }

    partial void OnBackupGameSettingsChanged(bool value)
    {
        // Saved on every toggle, with no checks.
        _settings.SaveChange(s => s.BackupGameSettings = value);
    }

    partial void OnBackupFolderChanged(string value)
    {
        // Leading and trailing spaces are trimmed. An empty value is saved, and every read goes
        // through FolderOrDefault. A relative path such as "backups" is refused and not saved,
        // though the box keeps what was typed.
        string folder = value.Trim();
        if (folder.Length > 0 && !Path.IsPathFullyQualified(folder))
        {
            BackupStatus.Fail("Type the whole path of a folder, like D:\\FFXI backups.");
            return;
        }

        BackupStatus.Clear();
        _settings.SaveChange(s => s.BackupFolder = folder);
        // Not awaited. A reload still in flight is passed over by this newer one through the read
        // count.
        Reload();
    }

    /// <summary>Where the game's settings are backed up from and restored to: swapped in by the tests.</summary>
    internal Func<LauncherSettings, BackupSources?>? RestoreSourcesForTest { get; set; }
}

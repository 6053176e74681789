using Provenance.Common.Game.ThirdParty;
using Provenance.Common.Game.Windower;

namespace Provenance.Common.Settings;

/// <summary>
/// Everything the launcher keeps in settings.json. Property names are the file's keys: <see cref="SettingsService"/>
/// merges <see cref="Profiles"/>, <see cref="MultiAccounts"/> and <see cref="WindowerAddonLists"/> entry by entry under
/// these names.
/// </summary>
public sealed class LauncherSettings
{
    /// <summary>The saved accounts, in the order they're shown.</summary>
    public List<Account> Profiles { get; set; } = [];

    /// <summary>The account picked last, or null for the first.</summary>
    public string? ActiveProfileId { get; set; }

    /// <summary>The highest home slot ever given to an account; see <see cref="HomeSlots"/>.</summary>
    public int LastHomeSlot { get; set; }

    /// <summary>The setup card still waits to be gone through.</summary>
    public bool SetupPending { get; set; }

    public bool AutoLogin { get; set; }

    public bool StartGameImmediately { get; set; }

    public bool ExitAfterGameExits { get; set; }

    public bool KeepSignedInInTray { get; set; }

    public bool MinimizeToTray { get; set; }

    /// <summary>The one-time tip about the tray icon has been shown.</summary>
    public bool TrayTipShown { get; set; }

    public bool ShowTimestamps { get; set; } = true;

    /// <summary>"auto" or null for the install's own region, otherwise a feed's region code.</summary>
    public string? FeedRegion { get; set; }

    /// <summary>One of <c>AppTheme.Names</c>; null for the default.</summary>
    public string? Theme { get; set; }

    public bool AcceptedMemberAgreement { get; set; }

    /// <summary>The auto-login may accept the game's licence agreement on its own.</summary>
    public bool AcceptLicenceAgreement { get; set; }

    public ThirdPartyHook ThirdPartyHookPlatform { get; set; }

    public string? WindowerPath { get; set; }

    public string? AshitaPath { get; set; }

    /// <summary>The Windower profile to play with; null or blank for Windower's unnamed one.</summary>
    public string? WindowerProfile { get; set; }

    /// <summary>The Ashita boot configuration to play with; null or blank for the one it last used.</summary>
    public string? AshitaBootConfig { get; set; }

    /// <summary>Each Windower profile's addon and plugin lists, keyed by the profile's name.</summary>
    public Dictionary<string, WindowerAddonList>? WindowerAddonLists { get; set; }

    /// <summary>The addons and plugins every profile that uses the shared lists loads as well.</summary>
    public WindowerAddonList? WindowerSharedExtras { get; set; }

    public bool AddonSectionsFolded { get; set; }

    public bool LargeAddressAware { get; set; }

    /// <summary>pol.exe's large-address-aware flag is to be cleared at the next start, when it can be.</summary>
    public bool LargeAddressAwareClearAtStart { get; set; }

    /// <summary>PlayOnline's chat language filter; null until it's chosen here.</summary>
    public bool? ChatLanguageFilter { get; set; }

    /// <summary>PlayOnline's auto-disconnect in minutes, -1 for never; null until it's chosen here.</summary>
    public int? AutoDisconnectMinutes { get; set; }

    public bool BackupGameSettings { get; set; } = true;

    /// <summary>Where backups go; null for the default folder.</summary>
    public string? BackupFolder { get; set; }

    /// <summary>The accounts a multi-account run signs into, in order.</summary>
    public List<MultiAccountEntry> MultiAccounts { get; set; } = [];

    public bool MultiContinueOnError { get; set; }

    public bool MultiCloseWhenFinished { get; set; }

    public bool MultiStartAtOpen { get; set; }

    /// <summary>Whether Windows's screen saver was on before a game switched it off; null when unknown.</summary>
    public bool? ScreenSaverWasOn { get; set; }

    /// <summary>The online status to log in with, as PlayOnline codes it.</summary>
    public int PlayOnlineStatus { get; set; }

    /// <summary>Refused passwords in a row, per PlayOnline ID as <c>RefusedPasswords</c> names it.</summary>
    public Dictionary<string, int> PasswordRefusals { get; set; } = [];

    public bool GameMessageSound { get; set; } = true;

    public bool GameFriendLines { get; set; } = true;

    public bool GamePlayingLines { get; set; } = true;

    /// <summary>Per notice kind: shown as a notice. A kind that isn't listed is shown.</summary>
    public Dictionary<NoticeKind, bool> NoticeShows { get; set; } = [];

    /// <summary>Per notice kind: flashes the taskbar. A kind that isn't listed flashes.</summary>
    public Dictionary<NoticeKind, bool> NoticeFlashes { get; set; } = [];

    /// <summary>Where each window was last, by its key.</summary>
    public Dictionary<string, WindowPlace> WindowPlaces { get; set; } = [];

    public double MessagesPaneWidth { get; set; }

    /// <summary>The feed worker news and world status are read from instead of <c>FeedService.Worker</c>; null for that one.</summary>
    public string? FeedWorker { get; set; }

    /// <summary>The search server ("host" or "host:port") every world's friend zones are asked of instead of the
    /// retail ones; null for those.</summary>
    public string? SearchServer { get; set; }

    /// <summary>The settings of a new install, before anything is chosen: the setup card comes first.</summary>
    public static LauncherSettings FirstStart() => new() { SetupPending = true };
}

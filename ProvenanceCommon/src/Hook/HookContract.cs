/*
 * Holds only string constants, in four nested groups, that the Launcher and Game halves must spell
 * the same way: environment variable names, request words, file names or name templates, and log
 * text. There is no logic here beyond two arrays that collect names for callers that need to loop
 * over them. Member names repeat across groups with different values, so always qualify them:
 * Env.Status is "POL_STATUS" while Requests.Status is "status", and Env.Prestart is "POL_PRESTART"
 * while Files.Prestart is "prestart".
 */
namespace Provenance.Common.Hook;

/// <summary>
/// The names both halves agree on: where files go, what's in them, and which env variables the Launcher sets
/// before starting the Game, which the Game reads on the other side.
/// </summary>
public static class HookContract
{
    /// <summary>
    /// Every name here starts with one of the two prefix constants below. Twenty-three use "POL_",
    /// and LaunchId and Launch use "PROVENANCE_".
    /// </summary>
    public static class Env
    {
        public const string IpcDir = "POL_IPC_DIR";
        public const string CredKeyfile = "POL_CRED_KEYFILE";
        public const string Hold = "POL_HOLD";
        public const string Owner = "POL_OWNER";
        public const string Screensaver = "POL_SCREENSAVER";
        public const string Prestart = "POL_PRESTART";
        public const string Lean = "POL_LEAN";
        public const string LoginComing = "POL_LOGIN_COMING";
        public const string CredPol = "POL_CRED_POL";
        public const string CredSea = "POL_CRED_SEA";
        public const string CredOtp = "POL_CRED_OTP";
        public const string CredOneshot = "POL_CRED_ONESHOT";
        public const string CredHandle = "POL_CRED_HANDLE";
        public const string CredPlay = "POL_CRED_PLAY";
        public const string CredChat = "POL_CRED_CHAT";
        public const string Status = "POL_STATUS";
        public const string Home = "POL_HOME";
        public const string Handle = "POL_HANDLE";
        public const string AcceptLicence = "POL_ACCEPT_LICENCE";
        public const string Character = "POL_CHARACTER";
        public const string CharacterWorld = "POL_CHARACTER_WORLD";
        public const string CharacterSlot = "POL_CHARACTER_SLOT";
        public const string Restart = "POL_RESTART";
        public const string LaunchId = "PROVENANCE_LAUNCH_ID";
        public const string Launch = "PROVENANCE_LAUNCH";

        /// <summary>
        /// Both prefixes include the trailing underscore, so a prefix test against them never
        /// matches a bare "POL" or "PROVENANCE" name.
        /// </summary>
        public const string PolPrefix = "POL_";
        public const string ProvenancePrefix = "PROVENANCE_";

        /// <summary>
        /// Lists 16 of the 25 names above. It leaves out IpcDir, CredKeyfile, Hold, Owner,
        /// Screensaver, Prestart, LoginComing, LaunchId and Launch. A new Env name only appears
        /// here if it is added by hand.
        /// </summary>
        public static readonly string[] GoFile =
        [
            CredPol, CredSea, CredOneshot, CredOtp, CredHandle, CredPlay, CredChat, Status, Home, Handle, Lean,
            AcceptLicence, Character, CharacterWorld, CharacterSlot, Restart,
        ];
    }

    /// <summary>
    /// The request words are all lowercase and have no separators; the compound ones are plain
    /// concatenations, such as "groupchatjoin".
    /// </summary>
    public static class Requests
    {
        public const string Send = "send";
        public const string Status = "status";
        public const string Ack = "ack";
        public const string Read = "read";
        public const string DeleteFiles = "deletefiles";
        public const string Comment = "comment";
        public const string Pic = "pic";
        public const string Friend = "friend";
        public const string Answer = "answer";
        public const string Search = "search";
        public const string Profile = "profile";
        public const string Group = "group";
        public const string MyProfile = "myprofile";
        public const string SaveProfile = "saveprofile";
        public const string Rename = "rename";
        public const string Character = "character";
        public const string FfxiProfile = "ffxiprofile";
        public const string MyFfxiProfile = "myffxiprofile";
        public const string ChatZones = "chatzones";
        public const string ChatRooms = "chatrooms";
        public const string ChatJoin = "chatjoin";
        public const string ChatSend = "chatsend";
        public const string ChatLeave = "chatleave";
        public const string ChatCreate = "chatcreate";
        public const string ChatMaster = "chatmaster";
        public const string Handle = "handle";
        public const string GroupChatJoin = "groupchatjoin";
        public const string GroupChatSend = "groupchatsend";
        public const string GroupChatLeave = "groupchatleave";
        public const string Full = "full";

        /// <summary>
        /// Holds every one of the 30 request constants, in declaration order. A new request
        /// constant is missing from this array until it is added here too.
        /// </summary>
        public static readonly string[] All =
        [
            Send, Status, Ack, Read, DeleteFiles, Comment, Pic, Friend, Answer, Search, Profile, Group,
            MyProfile, SaveProfile, Rename, Character, FfxiProfile, MyFfxiProfile,
            ChatZones, ChatRooms, ChatJoin, ChatSend, ChatLeave, ChatCreate, ChatMaster, Handle,
            GroupChatJoin, GroupChatSend, GroupChatLeave, Full,
        ];
    }

    /// <summary>
    /// Mixes fixed names with templates. The templates contain {0} or {1} placeholders and must go
    /// through string.Format before they name a real file.
    /// </summary>
    public static class Files
    {
        public const string Log = "log";
        public const string Social = "social.json";
        public const string Store = "store.json";
        public const string ChatRoom = "chatroom.json";
        public const string GroupChat = "groupchat.json";
        public const string MyProfile = "myprofile.json";
        public const string Ended = "ended";
        public const string Go = "go";
        public const string Lobby = "lobby";
        public const string Slots = "slots";
        public const string Dropped = "dropped";
        public const string Stop = "stop";
        public const string Prestart = "prestart";
        public const string Restart = "restart";
        /// <summary>
        /// One placeholder: string.Format(NoRestart, "x") gives "provenance.x.norestart".
        /// </summary>
        public const string NoRestart = "provenance.{0}.norestart";
        /// <summary>
        /// RestartTurn has no placeholder, unlike this one, so it names a single file rather than a
        /// family of them.
        /// </summary>
        public const string RestartDone = "ProvenanceRestartDone.{0}";
        public const string RestartTurn = "ProvenanceRestartTurn";
        /// <summary>
        /// The only value that begins with a dot, so it reads as a suffix or hidden-name marker
        /// rather than a whole file name.
        /// </summary>
        public const string Taking = ".taking";

        /// <summary>
        /// Two placeholders, filled in order: string.Format(Name, "a", "b") gives "pol_hook.a.b".
        /// Passing only one argument throws a FormatException.
        /// </summary>
        public const string Name = "pol_hook.{0}.{1}";
        public const string PidFile = "provenance.{0}.pid";
        public const string Quiet = "provenance.quiet";
        public const string NoFriendLines = "provenance.nofriendlines";
        public const string NoPlayingLines = "provenance.noplayinglines";
        public const string Characters = "provenance.characters";
        public const string PlayEvent = "provenance_play.{0}";
    }

    /// <summary>
    /// Several values end in a separator such as "=", ": " or "(pid ", so a real log line carries
    /// more text after them. Those values can only be matched as a prefix or substring, never by
    /// equality.
    /// </summary>
    public static class LogLines
    {
        public const string FirstLine = "pol_hook: highest user address";
        public const string ViewerLang = "viewer_init: lang=";
        public const string RealAuth = "login: logging in";
        public const string AuthState = "login: state=";
        public const string AuthOk = "login: logged in";
        public const string Profile = "profile: ";
        public const string ContentIds = "content ids: ";
        public const string Held = "hold: PlayOnline session held";
        public const string StopRequested = "login: stop requested";
        public const string DetailsUnreadable = "login: saved details unreadable";
        public const string AuthFailed = "login: refused";
        /// <summary>
        /// Stands apart from AuthFailed, so a refusal line and its reason text are two separate
        /// pieces to look for.
        /// </summary>
        public const string Reason = "reason=";
        public const string AccountBlocked = "login: account turned away: ";
        public const string LoadFailed = "login: couldn't load ";
        public const string NoSession = "hold: no logged-in session";
        public const string HandleWanted = "login: waiting for handle name";
        public const string NoHandle = "no PlayOnline handle";
        public const string HandleRejected = "handle name rejected";
        public const string HandleClaimFailed = "handle claim failed";
        public const string HandleSaveFailed = "handle save failed";
        public const string Crash = "crash: ";
        public const string PlayStarted = "hold: Play signalled";
        public const string PlayUnreadable = "hold: Play entry unreadable";
        /// <summary>
        /// Ends in a colon with no trailing space, unlike AccountBlocked and LoadFailed, which end
        /// in a space.
        /// </summary>
        public const string PlayRefused = "hold: Play refused:";
        public const string PrestartReady = "prestart: ready";
        /// <summary>
        /// Ends mid-parenthesis, so the process id and closing bracket follow on the same log line.
        /// </summary>
        public const string WatcherRunning = "pol.exe running (pid ";
        public const string WatcherAttached = "attached to pol.exe";
    }
}

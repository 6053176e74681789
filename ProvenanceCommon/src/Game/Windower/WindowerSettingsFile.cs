using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Linq;
using Provenance.Common.IO;
using Provenance.Common.Security;
using Provenance.Common.Game.ThirdParty;

namespace Provenance.Common.Game.Windower;

/// <summary>
/// Windower 4's own settings.xml: the launcher's branch, the addons and
/// plugins it loads for every profile, and its profiles.
///
/// Loading and saving keeps what Provenance doesn't model: the launcher's
/// other fields, other entries under autoload and any element we've never
/// heard of.
/// </summary>
public sealed class WindowerSettingsFile
{
    public const string FileName = "settings.xml";

    /// <summary>How long a held write waits for <see cref="AdminLock"/>.</summary>
    private static readonly TimeSpan LockWait = TimeSpan.FromSeconds(5);

    /// <summary>The longest name a profile can have.</summary>
    public const int MaxNameLength = 255;

    /// <summary>Whether the launcher uses the dev branch rather than stable.</summary>
    public bool Dev { get; set; }

    public string Branch => Dev ? "dev" : "stable";

    /// <summary>
    /// Every profile in the file, in file order, the unnamed one included. A
    /// round trip through <see cref="ToBytes"/> keeps the order.
    /// </summary>
    public IReadOnlyList<WindowerProfile> Profiles => _profiles;

    private readonly List<WindowerProfile> _profiles = [];

    /// <summary>Anything this file says that Provenance can't read.</summary>
    public IReadOnlyList<string> Warnings => _warnings;

    private readonly List<string> _warnings = [];

    /// <summary>
    /// Why settings.xml didn't load, when it didn't — <see cref="WindowerSettingsFile.Empty"/>
    /// stands in for it. Saving over it then would destroy the broken file
    /// unseen, so a load error refuses every save.
    /// </summary>
    public string? LoadError { get; private set; }

    /// <summary>
    /// The line of settings.xml the XML parser gave up on, when
    /// <see cref="LoadError"/> says and the parser named one.
    /// </summary>
    public int? LoadErrorLine { get; private set; }

    /// <summary>False when the file on disk couldn't be read.</summary>
    public bool CanSave => LoadError is null;

    /// <summary>
    /// <paramref name="orElse"/>, prefixed with what's wrong with the file.
    /// Names the line when <see cref="LoadErrorLine"/> has one.
    /// </summary>
    public string Unreadable(string orElse) => LoadErrorLine is int line
        ? $"Windower's settings.xml has a mistake on line {line}, so Provenance can't read it. Fix that line, or {orElse}"
        : $"Windower's settings.xml has a mistake in it, so Provenance can't read it. Fix the file, or {orElse}";

    /// <summary>
    /// Addons and plugins the launcher is to load for every profile.
    /// </summary>
    public List<string> Addons { get; } = [];

    public List<string> Plugins { get; } = [];

    /// <summary>Everything else under the launcher's &lt;launcher&gt; element.</summary>
    private readonly List<XElement> _unknownLauncher = [];

    /// <summary>Everything else under the root.</summary>
    private readonly List<XElement> _unknownRoot = [];

    /// <summary>Everything else under &lt;autoload&gt;.</summary>
    private readonly List<XElement> _unknownAutoload = [];

    private WindowerSettingsFile() { }

    /// <summary>A file with nothing in it but one unnamed profile.</summary>
    public static WindowerSettingsFile Empty() => FromDocument(null);

    /// <summary>Where a Windower's settings.xml sits.</summary>
    public static string PathIn(string windowerDir)
        => Path.Combine(ThirdPartyHooks.Usable(windowerDir), FileName);

    public static WindowerSettingsFile Load(string windowerDir) => LoadFile(PathIn(windowerDir));

    public static WindowerSettingsFile LoadFile(string path)
    {
        if (!File.Exists(path)) return Empty();
        using FileStream stream = new(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        return FromStream(stream);
    }

    public static WindowerSettingsFile FromBytes(byte[] bytes)
    {
        using MemoryStream stream = new(bytes, writable: false);
        return FromStream(stream);
    }

    /// <summary>
    /// Only XmlException is turned into a load error. Any other failure while reading is thrown.
    /// </summary>
    private static WindowerSettingsFile FromStream(Stream s)
    {
        XDocument? doc;
        try
        {
            XmlReaderSettings settings = TextFiles.XmlSettings();
            settings.IgnoreComments = true;
            using XmlReader reader = XmlReader.Create(s, settings);
            doc = XDocument.Load(reader);
        }
        catch (XmlException bad)
        {
            WindowerSettingsFile file = Empty();
            file.LoadError = bad.Message;
            // The parser reports 0 when it has no line, and that becomes null so Unreadable uses
            // the wording without a line.
            file.LoadErrorLine = bad.LineNumber > 0 ? bad.LineNumber : null;
            file._warnings.Add($"Windower's settings.xml couldn't be read ({bad.Message}).");
            return file;
        }
        return FromDocument(doc);
    }

    private static WindowerSettingsFile FromDocument(XDocument? doc)
    {
        WindowerSettingsFile file = new();
        XElement? root = doc?.Root;
        if (root is not null)
        {
            XElement? launcher = root.Element("launcher");
            // Only an exact, case-sensitive "dev" picks the dev branch. A missing launcher, a
            // missing branch or any other text reads as stable.
            file.Dev = (string?)launcher?.Element("branch") == "dev";
            if (launcher is not null)
                file._unknownLauncher.AddRange(launcher.Elements().Where(e => e.Name != "branch").Select(e => new XElement(e)));

            if (root.Element("autoload") is { } autoload)
            {
                // Blank names are dropped and a repeated name is kept once, compared
                // case-sensitively, so "Timers" and "timers" both stay.
                foreach (string name in autoload.Elements("addon").Select(e => e.Value))
                    if (!string.IsNullOrWhiteSpace(name) && !file.Addons.Contains(name)) file.Addons.Add(name);
                foreach (string name in autoload.Elements("plugin").Select(e => e.Value))
                    if (!string.IsNullOrWhiteSpace(name) && !file.Plugins.Contains(name)) file.Plugins.Add(name);
                // Other autoload children are kept, but on save they come after every addon and
                // plugin, so an interleaved order isn't kept.
                file._unknownAutoload.AddRange(autoload.Elements()
                    .Where(e => e.Name != "addon" && e.Name != "plugin")
                    .Select(e => new XElement(e)));
            }

            file._profiles.AddRange(root.Elements("profile").Select(WindowerProfile.FromXml));
            // Names are made unique before anything can look a profile up by name.
            file.RenameDuplicates();

            // An element in a namespace is kept even when its local name is launcher, autoload or
            // profile, because the lookups above match only the unnamespaced names.
            file._unknownRoot.AddRange(root.Elements().Where(e =>
                (e.Name.LocalName != "launcher" && e.Name.LocalName != "autoload" && e.Name.LocalName != "profile")
                || e.Name.Namespace != XNamespace.None)
                .Select(e => new XElement(e)));
        }

        // The file always has at least one profile.
        if (file._profiles.Count == 0)
            file._profiles.Add(new WindowerProfile());
        return file;
    }

    /// <summary>
    /// Two profiles with one name can't both be reached by name, so every
    /// later copy of a name is renamed past what's taken.
    /// </summary>
    private void RenameDuplicates()
    {
        // Candidates are checked without regard to case against every name in the file, so "Main
        // (2)" isn't picked while "main (2)" exists.
        HashSet<string> taken = new(_profiles.Select(p => p.Name), StringComparer.OrdinalIgnoreCase);
        HashSet<string> seen = new(StringComparer.Ordinal);
        foreach (WindowerProfile profile in _profiles)
        {
            // The first profile to hold a name keeps it. Only later exact repeats are renamed.
            if (seen.Add(profile.Name)) continue;

            string stem = profile.Name.Length == 0 ? "Unnamed" : profile.Name;
            // Suffixes start at 2. Given two profiles called "Main" and an existing "Main (2)",
            // the second "Main" becomes "Main (3)". Repeated blank names become "Unnamed (2)" and
            // so on.
            string renamed = Enumerable.Range(2, int.MaxValue - 2)
                .Select(n => $"{stem} ({n})")
                .First(n => !taken.Contains(n));
            _warnings.Add(profile.Name.Length == 0
                ? $"Windower's settings.xml had more than one unnamed profile, so one of them is now called \"{renamed}\"."
                : $"Windower's settings.xml had two profiles called \"{profile.Name}\", so the second one is now called \"{renamed}\".");
            profile.Name = renamed;
            // Taking the new name stops a later repeat from being given the same one.
            taken.Add(renamed);
            seen.Add(renamed);
        }
    }

    /// <summary>
    /// The file as bytes — declaration, two-space indent, CRLF.
    /// </summary>
    public byte[] ToBytes()
    {
        // Writing two identical names would give back a file that renames one on the next load, so
        // this throws instead. Names that differ only in case pass.
        HashSet<string> names = new(StringComparer.Ordinal);
        foreach (WindowerProfile profile in _profiles)
            if (!names.Add(profile.Name))
                throw new InvalidOperationException($"Two Windower profiles are called \"{profile.Name}\".");

        XElement root = new("settings",
            new XElement("launcher",
                new XElement("branch", Branch),
                _unknownLauncher.Select(e => new XElement(e))));
        List<string> addons = Distinct(Addons);
        List<string> plugins = Distinct(Plugins);
        // An empty autoload element is left out rather than written empty.
        if (addons.Count > 0 || plugins.Count > 0 || _unknownAutoload.Count > 0)
            root.Add(new XElement("autoload",
                addons.Select(a => new XElement("addon", a)),
                plugins.Select(p => new XElement("plugin", p)),
                _unknownAutoload.Select(e => new XElement(e))));
        foreach (WindowerProfile profile in _profiles)
            root.Add(profile.ToXml());
        // Unknown root elements are written after the profiles, so they end up at the end of the
        // file.
        root.Add(_unknownRoot.Select(e => new XElement(e)));

        XmlWriterSettings settings = new()
        {
            Encoding = new UTF8Encoding(encoderShouldEmitUTF8Identifier: true),
            Indent = true,
            IndentChars = "  ",
            NewLineChars = "\r\n",
        };
        using MemoryStream buffer = new();
        // The writer has to be disposed, which flushes it, before the buffer is read.
        using (XmlWriter writer = XmlWriter.Create(buffer, settings))
            new XDocument(new XDeclaration("1.0", "utf-8", null), root).Save(writer);
        return buffer.ToArray();
    }

    /// <summary>
    /// A list that names an addon or plugin twice gets one copy, and blank
    /// names are dropped.
    /// </summary>
    private static List<string> Distinct(List<string> names)
    {
        List<string> result = [];
        foreach (string name in names)
            if (!string.IsNullOrWhiteSpace(name) && !result.Contains(name))
                result.Add(name);
        return result;
    }

    /// <summary>Writes the file back, keeping what Provenance doesn't model.</summary>
    public void Save(string windowerDir) => SaveFile(PathIn(windowerDir));

    /// <summary>
    /// Refuses to write over a file that didn't parse — otherwise the save
    /// would replace it with the blank stand-in, destroying its contents unseen.
    /// </summary>
    private void ThrowIfUnreadable()
    {
        if (LoadError is not null)
            throw Shown.Mark(new InvalidOperationException("Windower's settings.xml couldn't be read, so Provenance won't save over it. Choose Start a new settings file under Windower/Ashita to set it aside and start again."));
    }

    /// <summary>
    /// The unreadable check runs before the lock is taken. If the lock can't be taken, the write
    /// still goes ahead.
    /// </summary>
    private void SaveFile(string path)
    {
        ThrowIfUnreadable();

        using IDisposable? seen = Lock();
        Write(path, ToBytes());
    }

    /// <summary>
    /// Takes the lock, reads the file as it is now, lets <paramref
    /// name="change"/> edit it and writes it back, all in one motion.
    /// </summary>
    public static WindowerSettingsFile Update(string windowerDir, Action<WindowerSettingsFile> change)
        => Update(windowerDir, new Dictionary<string, WindowerAddonList>(), (file, _) => change(file));

    /// <summary>
    /// As <see cref="Update(string, Action{WindowerSettingsFile})"/>, with the
    /// profiles' addon lists handed to <paramref name="change"/> as copies and
    /// replaced by what it leaves them as once the file is written.
    /// </summary>
    public static WindowerSettingsFile Update(
        string windowerDir,
        IDictionary<string, WindowerAddonList> lists,
        Action<WindowerSettingsFile, IDictionary<string, WindowerAddonList>> change)
    {
        string path = PathIn(windowerDir);
        using IDisposable? held = Lock();
        // The file is read again under the lock, so the change is made to what is on disk now and
        // not to an older copy.
        WindowerSettingsFile file = LoadFile(path);
        file.ThrowIfUnreadable();
        // Null lists stay null. The caller's dictionary isn't touched until the write has
        // succeeded, so a throwing change or a failed write leaves it as it was.
        Dictionary<string, WindowerAddonList> working = lists.ToDictionary(kv => kv.Key, kv => kv.Value?.Copy(), StringComparer.Ordinal);
        change(file, working);
        Write(path, file.ToBytes());
        WindowerAddonList.Prune(working, file);
        // The caller's own dictionary is refilled in place rather than replaced.
        lists.Clear();
        foreach (var kv in working) lists.Add(kv);
        return file;
    }

    /// <summary>
    /// Sets settings.xml to one side when it won't load, so the page can start
    /// again, and clears the load error. Returns where it went, or null when
    /// nothing was moved.
    /// </summary>
    public string? MoveBadFileAside(string windowerDir)
    {
        string path = PathIn(windowerDir);
        // The move lands on what is there now, so a settings.xml swapped for a
        // link is refused.
        LinkCheck.Refuse(Path.GetFullPath(windowerDir), path);
        using IDisposable? held = Lock();
        if (File.Exists(path))
        {
            // Read again under the lock. A file that parses now is left where it is.
            if (LoadFile(path).CanSave)
                // The file has been fixed or rewritten since; leave it.
                return null;
            // The stamp is local time to the second. A second bad file moved within the same
            // second gets "-2", then "-3" and so on.
            string stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
            string moved = path + ".bad-" + stamp;
            for (int n = 2; File.Exists(moved); n++) moved = $"{path}.bad-{stamp}-{n}";
            // The folders are pinned and checked again before the move.
            using FolderPins pins = FolderPins.HoldFollowingLinksAboveOrThrow(windowerDir, windowerDir);
            pins.Recheck(windowerDir, pins.Real(path), pins.Real(moved));
            File.Move(pins.Real(path), pins.Real(moved));
            Recovered();
            return moved;
        }
        // When the file has already gone, the error is cleared anyway, since a save would no
        // longer overwrite anything.
        Recovered();
        return null;
    }

    private void Recovered()
    {
        LoadError = null;
        LoadErrorLine = null;
        _warnings.Clear();
    }

    /// <summary>Null when the lock can't be taken.</summary>
    private static IDisposable? Lock()
    {
        // Access and I/O failures give null rather than an exception, so the caller carries on
        // without the lock.
        try { return AdminLock.TryAcquire(LockName, LockWait); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private const string LockName = "windower-settings";

    private static void Write(string path, byte[] bytes)
    {
        // GetDirectoryName gives null for a root path. In that case the path itself is used.
        string folder = Path.GetDirectoryName(Path.GetFullPath(path)) ?? path;
        SafeWrite.Replace(path, bytes, folder, null, [folder], true);
    }

    /// <summary>The profile with this name, or null.</summary>
    public WindowerProfile? Find(string name)
    {
        string wanted = (name ?? "").Trim();
        // The name is trimmed and matched without regard to case in the current culture, and the
        // first match wins. An empty or null name finds the unnamed profile.
        return _profiles.FirstOrDefault(p => p.Name.Equals(wanted, StringComparison.CurrentCultureIgnoreCase));
    }

    /// <summary>The profile with a blank name — the launcher's default.</summary>
    public WindowerProfile? Unnamed => _profiles.FirstOrDefault(p => p.Name.Length == 0);

    /// <summary>The existing unnamed profile, or one added at the end.</summary>
    public WindowerProfile GetOrAddUnnamed()
    {
        if (Unnamed is { } existing) return existing;
        WindowerProfile added = new();
        _profiles.Add(added);
        return added;
    }

    /// <summary>
    /// Why <paramref name="name"/> can't be a profile's name, or null when it
    /// can. One answer for the page's field, <see cref="Add"/>,
    /// <see cref="Duplicate"/> and <see cref="Rename"/>. The empty name is
    /// refused here.
    /// </summary>
    /// <param name="renaming">The profile being renamed, so its own name isn't
    /// taken.</param>
    public string? NameProblem(string name, WindowerProfile? renaming = null)
    {
        string wanted = (name ?? "").Trim();
        // Trimming comes first, so the length limit and the empty check apply to the trimmed name.
        if (wanted.Length == 0) return "A profile needs a name.";
        if (wanted.Length > MaxNameLength) return $"A profile name can be {MaxNameLength} characters at most.";
        // Rejects characters that XML can't hold at all, which would otherwise only fail when the
        // file is written.
        try { XmlConvert.VerifyXmlChars(wanted); }
        catch (XmlException) { return "That name has a character settings.xml can't hold."; }
        // The profile being renamed is skipped by reference, so a rename that only changes case is
        // allowed.
        return _profiles.Any(p => !ReferenceEquals(p, renaming)
            && p.Name.Equals(wanted, StringComparison.OrdinalIgnoreCase))
            ? $"There's already a profile called {wanted}." : null;
    }

    /// <summary>A name no profile has, for the page's first suggestion.</summary>
    public string NewProfileName()
    {
        // This always ends, because only finitely many profiles can block a number.
        for (int n = 1; ; n++)
            if (NameProblem($"New Profile {n}") is null)
                return $"New Profile {n}";
    }

    /// <summary>
    /// A new profile; any addon list left under its name is dropped.
    /// </summary>
    public WindowerProfile Add(string name,
        IDictionary<string, WindowerAddonList>? lists = null)
    {
        // CheckedName returns the trimmed name.
        WindowerProfile profile = new() { Name = CheckedName(name, null) };
        _profiles.Add(profile);
        // Whatever a deleted profile of this name left behind isn't the new one's.
        lists?.Remove(profile.Name);
        return profile;
    }

    /// <summary>
    /// A copy of <paramref name="source"/> under a new name, its addon list
    /// with it.
    /// </summary>
    public WindowerProfile Duplicate(string source, string newName,
        IDictionary<string, WindowerAddonList>? lists = null)
    {
        WindowerProfile existing = Require(source);
        WindowerProfile copy = existing.Clone();
        copy.Name = CheckedName(newName, null);
        // The copy goes straight after its source, not at the end.
        _profiles.Insert(_profiles.IndexOf(existing) + 1, copy);
        if (lists is not null)
            WindowerAddonList.Duplicated(lists, existing.Name, copy.Name);
        return copy;
    }

    /// <summary>
    /// Renames <paramref name="name"/>, its addon list with it.
    /// </summary>
    public WindowerProfile Rename(string name, string newName,
        IDictionary<string, WindowerAddonList>? lists = null)
    {
        WindowerProfile profile = Require(name);
        if (profile.Name.Length == 0)
            throw new InvalidOperationException("The unnamed profile can't be renamed.");

        // The old name is kept so its addon list can be moved to the new one.
        string oldName = profile.Name;
        profile.Name = CheckedName(newName, profile);
        if (lists is not null)
            WindowerAddonList.Renamed(lists, oldName, profile.Name);
        return profile;
    }

    /// <summary>
    /// Deletes it and its addon list. The unnamed profile can't be deleted.
    /// </summary>
    public void Delete(string name,
        IDictionary<string, WindowerAddonList>? lists = null)
    {
        WindowerProfile profile = Require(name);
        if (profile.Name.Length == 0)
            throw new InvalidOperationException("The unnamed profile can't be deleted.");
        _profiles.Remove(profile);
        lists?.Remove(profile.Name);
    }

    /// <summary>
    /// Unlike Find, this matches exactly and case-sensitively after trimming.
    /// </summary>
    private WindowerProfile Require(string name)
        => _profiles.FirstOrDefault(p => p.Name == (name ?? "").Trim())
           ?? throw new ArgumentException($"There's no Windower profile called {name}.", nameof(name));

    private string CheckedName(string name, WindowerProfile? renaming)
        => NameProblem(name, renaming) is { } problem ? throw new ArgumentException(problem, nameof(name)) : name.Trim();
}

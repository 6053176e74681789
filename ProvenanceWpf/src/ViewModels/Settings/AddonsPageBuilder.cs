using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Provenance.Common;
using Provenance.Common.Game.Ashita;
using Provenance.Common.Game.ThirdParty;
using Provenance.Common.Game.Windower;
using Provenance.Common.Hook;
using Provenance.Common.Security;
using Serilog;

namespace Provenance.Wpf.ViewModels.Settings;

/// <summary>Builds the Addons and plugins page for a <see cref="AddonsTarget"/>,
/// from what the game folder shows on disk and, for Windower, its
/// <c>settings.xml</c> (the list lives there, under each profile, not in each addon's
/// own folder).</summary>
internal static class AddonsPageBuilder
{
    /// <summary>Scans the chosen target's folder, or returns <see langword="null"/>
    /// where there is nothing to scan yet.</summary>
    internal static AddonsScan? Scan(AddonsTarget target) => target is { Platform: ThirdPartyHook.Windower, Folder: { } dir }
        ? FolderPins.Linked(dir) ? null : ScanWindower(dir)
        : target is { Platform: ThirdPartyHook.Ashita, Folder: { } ashita, Profile: { } boot }
            && !string.IsNullOrWhiteSpace(boot) && File.Exists(AddonSwitches.BootPath(ashita, boot)) ? ScanAshita(ashita) : null;

    /// <summary>Windower's plugins and addons on disk, the cached addon repo tree and
    /// what the addons' own .xml files say about them.</summary>
    private static WindowerScan ScanWindower(string dir)
    {
        // The same addons .xml feeds the scan and is kept on the result for the descriptions and
        // readme links.
        var addonsXml = WindowerAddons.AddonsXml(dir);
        return new WindowerScan(
            WindowerPlugins.Scan(dir), WindowerAddons.Scan(dir, addonsXml, true), WindowerAddonTree.Load(WindowerAddonTree.CachePath(dir)),
            addonsXml);
    }

    /// <summary>The plugins and addons in the Ashita folder, with their docs.</summary>
    private static AshitaScan ScanAshita(string dir)
    {
        var docs = AshitaDocs.Scan(dir);
        return new AshitaScan(AshitaAddons.Scan(dir, docs), AshitaPlugins.Scan(dir, docs));
    }

    private static class Badges
    {
        public static AddonBadge Outdated(string madeFor) =>
            new("Outdated", $"This plugin was made for {madeFor}. It needs updating before it will work again.",
                PluginBadge: true);
        public static readonly AddonBadge Install = new("Not installed", "Press Install to add it to your Windower folder.");
        public static readonly AddonBadge NotInWindower = new("Not installed", "It's turned on, but it isn't in your Windower folder.");
        public static readonly AddonBadge NotInAshita = new("Not installed", "It's named in this boot configuration, but it isn't in your Ashita folder.");
        public static readonly AddonBadge NotAPlugin = new("Not a Windower plugin",
            "This file in Windower's plugins folder isn't a Windower 4 plugin, so it can't be turned on.", PluginBadge: true);
        public static readonly AddonBadge OtherWindower = new("Built for a different Windower", "This plugin was built for a different version of Windower, so Windower won't load it.", PluginBadge: true);
        public static readonly AddonBadge NotForV4 = new("Not for Ashita v4",
            "This addon was written for Windower or an older Ashita, so it won't run in Ashita v4.", PluginBadge: true);
        public static readonly AddonBadge OtherAshita = new("Built for a different Ashita", "This plugin was built for a different version of Ashita, so Ashita won't load it.", PluginBadge: true);
        public static readonly AddonBadge Incompatible = new("Incompatible with Provenance",
            "Provenance keeps this off whenever it starts the game. Your Ashita settings aren't changed.", PluginBadge: true);
        public static readonly AddonBadge Replaced = new("Replaced by Auto-login",
            "Provenance's Auto-login does this addon's job, so it doesn't load and is disabled. To use it instead, choose "
            + "Don't log in to a character and turn off Automatically log back in for every account under Auto-login, then "
            + "turn off Accept the licence agreement.");
        public static readonly AddonBadge BadName = new("Name Ashita can't load",
            "Ashita can't load a name like this one from a script or boot configuration. Rename it to plain letters "
            + "and numbers to use it.", PluginBadge: true);
    }

    // Why a name's switch isn't the list's to throw, named for what loads it
    internal static class Groups
    {
        public static readonly AddonGroup InitTxt = new("Loaded by your init.txt",
            "Windower's scripts\\init.txt loads these itself, or runs a script that does, so they load no "
            + "matter what the list says. To turn one on or off here instead, take its line out of the "
            + "script that loads it.");
        public static readonly AddonGroup InitCommand = new("Loaded by this profile's init command",
            "This profile's init command loads these itself, so they load no matter what the list says.");
        public static readonly AddonGroup ByScript = new("Set by your script",
            "Your Ashita script loads or unloads these in a way Provenance can't safely change, so they're left as they are.");

        /// <summary>
        /// The groups appear in this order.
        /// </summary>
        public static readonly IReadOnlyList<AddonGroup> All = [InitTxt, InitCommand, ByScript];
    }

    /// <summary>
    /// A missing folder is matched before a present one, and any other platform gets the generic
    /// message.
    /// </summary>
    internal static AddonsPage Build(AddonsTarget target,
        IReadOnlyDictionary<string, WindowerAddonList> lists, WindowerAddonList extras, AddonsScan? scan, bool autoLogin) =>
        target switch
        {
            { Platform: ThirdPartyHook.Windower, Folder: null }
                => AddonsPage.Empty("Provenance couldn't find Windower. Choose its folder under Windower/Ashita first."),
            { Platform: ThirdPartyHook.Windower, Folder: { } dir }
                => FolderPins.Linked(dir) ? AddonsPage.Empty("Provenance can't use a Windower folder that's reached through a link. Choose the real folder the link points to in Settings, under Windower/Ashita.")
                                          : BuildWindower(dir, target.Profile, lists, extras, scan as WindowerScan, autoLogin),
            { Platform: ThirdPartyHook.Ashita, Folder: null }
                => AddonsPage.Empty("Provenance couldn't find Ashita. Choose its folder under Windower/Ashita first."),
            { Platform: ThirdPartyHook.Ashita, Folder: { } dir }
                => BuildAshita(dir, target.Profile, scan as AshitaScan, autoLogin),
            _ => AddonsPage.Empty("Choose Windower or Ashita and its folder under Windower/Ashita first."),
        };

    /// <summary>The page for a Windower game with <paramref name="profileName"/> as the
    /// chosen profile, or empty where that isn't possible yet.</summary>
    private static AddonsPage BuildWindower(string dir, string profileName,
        IReadOnlyDictionary<string, WindowerAddonList> lists, WindowerAddonList extras, WindowerScan? scan, bool autoLogin)
    {
        // Build only calls this for a folder that isn't reached through a link, so Scan returns a
        // WindowerScan here and the cast and the null-forgiving operator hold.
        scan ??= (WindowerScan)Scan(new AddonsTarget(ThirdPartyHook.Windower, dir, profileName))!;

        var page = new AddonsPage { Platform = ThirdPartyHook.Windower };
        var frozen = false;

        WindowerSettingsFile file;
        try { file = WindowerSettingsFile.Load(dir); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // locked or unreadable: show the list anyway, with the reason next to the title
            Log.Warning(ex, "Could not read Windower's settings.xml");

            // With an empty file the page still lists what's on disk. frozen stops it from writing
            // a list it never read.
            file = WindowerSettingsFile.Empty();
            frozen = true;
            page.Problem = "Provenance couldn't read Windower's settings.xml, so its list can't be changed right now. Close anything that has it open, then come back to this page.";
        }

        // The file did load but couldn't be parsed, so the list is frozen while its contents are
        // still used.
        if (file.LoadError is not null)
        {
            frozen = true;
            page.Problem = AddonSwitches.Unreadable(file);
        }

        // the profile's name can differ in case from what was saved
        var profile = file.Find(profileName);
        // Where the profile is saved, its saved spelling becomes the key; otherwise the name
        // passed in is kept.
        page.Key = profile?.Name ?? profileName;
        page.Display = WindowerInstall.DisplayName(page.Key, file.Profiles.Select(p => p.Name).ToList());
        page.Branch = file.Branch;
        page.Intro = "Turn addons and plugins on or off. Changes save straight away.";

        var effective = WindowerAddonList.Effective(file, lists, page.Key, extras);
        page.UseGlobal = effective.UseGlobal;
        page.ListLocked = frozen;

        // This comes after Key is taken from the real profile. Reasons needs a profile, and a new
        // one has no init command.
        profile ??= new WindowerProfile();
        // Rows can't be switched where the list that couldn't be read is the global one
        var readOnly = frozen && effective.UseGlobal;

        // Required plugins never get a row. A hidden one appears only when it's installed or the
        // list names it.
        var plugins = scan.Plugins.Where(p => !p.Required && (!p.Hidden || p.Installed || InList(effective.Plugins, p.Listing.Key))).ToList();
        // Names the list holds that no plugin on disk has become not-installed rows, so they can
        // still be turned off.
        var loadedPlugins = Missing(effective.Plugins, scan.Plugins.Select(p => p.Listing.Key));

        // Which plugins load whatever the list says - your init.txt, or the profile's
        // own init command - so the row can say the switch isn't its to throw
        var automatic = Reasons(dir, profile, scan, AddonKind.Plugin, plugins.Select(p => p.Listing.Key).Concat(loadedPlugins).ToList());

        var installed = scan.Addons.Select(a => a.Listing.Key).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Repo addons that are already installed are dropped, so each name gets one row, and
        // installed rows take precedence.
        var addons = (scan.Tree?.Addons ?? Array.Empty<WindowerAddon>()).Where(t => !installed.Contains(t.Name)).ToList();
        var loadedAddons = Missing(effective.Addons, scan.Addons.Select(a => a.Listing.Key).Concat(addons.Select(t => t.Name)));

        var automaticAddons = Reasons(dir, profile, scan, AddonKind.Addon,
            scan.Addons.Select(a => a.Listing.Key).Concat(addons.Select(t => t.Name)).Concat(loadedAddons).ToList());

        // This holds every repo name, installed or not, and only decides whether a row is credited
        // to Windower.
        var repo = (scan.Tree?.Addons ?? Array.Empty<WindowerAddon>())
            .Select(t => t.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Only plugins in the manifest can be installed from here.
        page.Plugins = plugins
            .Select(p => RowFor(AddonKind.Plugin, p.Listing, p.Installed, manageable: p.InManifest, p.IsWindowerPlugin, official: p.InManifest, problem: WindowerProblem(p)))
            .Concat(loadedPlugins.Select(n => RowFor(AddonKind.Plugin, AddonListing.Named(n), false, manageable: false)))
            .OrderBy(r => r.Listing.Name, StringComparer.OrdinalIgnoreCase).ToList();
        page.Addons = scan.Addons
            .Select(a => RowFor(AddonKind.Addon, Linked(a.Listing), true, manageable: false, official: repo.Contains(a.Listing.Key)))
            // one only in the repo takes its author and description from the addons' .xml
            .Concat(addons.Select(t => RowFor(AddonKind.Addon, Linked(Described(t)), false, manageable: true, official: true)))
            .Concat(loadedAddons.Select(n => RowFor(AddonKind.Addon, AddonListing.Named(n), false, manageable: false)))
            .OrderBy(r => r.Listing.Name, StringComparer.OrdinalIgnoreCase).ToList();

        page.NoAddons  = "No addons found in " + Path.Combine(dir, "addons") + ".";
        page.NoPlugins = "No plugins found in " + Path.Combine(dir, "plugins") + ".";
        return page;

        // The row for one plugin or addon, installed or only named
        RowData RowFor(AddonKind kind, AddonListing listing, bool isInstalled, bool manageable, bool windowerPlugin = true, bool official = false, AddonBadge? problem = null)
        {
            var key = listing.Key;
            // The list is matched ignoring case, as Windower names are.
            var listed = (kind == AddonKind.Addon ? effective.Addons : effective.Plugins).Contains(key, StringComparer.OrdinalIgnoreCase);
            var badges = new List<AddonBadge>();

            // Whether the row has a switch at all - false where the name is loaded
            // automatically and the list wouldn't change it
            var schedules = true;
            // and whether this row may be switched on - false where a problem
            // means turning it on couldn't change what loads
            var reconciles = true;

            // Only one of these badges applies, and a missing file outranks the other two.
            // reconciles only turns false for an installed file.
            if (!isInstalled) badges.Add(manageable ? Badges.Install : Badges.NotInWindower);
            else if (!windowerPlugin) { badges.Add(Badges.NotAPlugin); reconciles = false; }
            else if (problem is not null) { badges.Add(problem); reconciles = false; }

            // Only for addons: Auto-login does autoenterkey's job
            var replaced = kind == AddonKind.Addon && Replaced(key, "autoenterkey", autoLogin, badges);

            var commanded = kind == AddonKind.Addon ? automaticAddons : automatic;
            AddonGroup? group = null;
            // Only reasons that start with LoadedBy take the switch away. Any other skip reason
            // leaves the row switchable. A reason ending in "init.txt" goes to that group, and
            // every other LoadedBy reason counts as the profile's init command.
            if (commanded.TryGetValue(key, out var reason) && reason.StartsWith(LoadedBy, StringComparison.Ordinal))
            {
                group = reason.EndsWith("init.txt", StringComparison.Ordinal)
                    ? Groups.InitTxt : Groups.InitCommand;
                schedules = false;
            }

            // A listed row stays changeable even with a problem, so it can still be turned off.
            // Being read-only or replaced by Auto-login blocks any change, and a replaced row
            // never shows as on.
            return new(kind, listing)
            {
                On = listed && !replaced, HasSwitch = schedules, CanChange = !readOnly && !replaced && (reconciles || listed),
                CanInstall = !isInstalled && manageable, Badges = badges, Group = group,
                Team = official ? "Windower" : null, ReplacedByAutoLogin = replaced,
            };
        }

        // The author and a line on what it does, where the addons' .xml says
        AddonListing Described(WindowerAddon t)
        {
            // A repo addon the .xml doesn't describe is shown by name alone.
            if (!scan.AddonsXml.TryGetValue(t.Name, out var entry)) return AddonListing.Named(t.Name);
            return new AddonListing(t.Name, t.Name, null, entry.Author, entry.Description, null);
        }

        // The addon's readme, where its repo files say, as the branch has it now
        AddonListing Linked(AddonListing l)
        {
            // The readme link is only added where the addons' .xml knows the name, the tree has
            // it, and a link exists for the current branch. Otherwise the listing is returned
            // unchanged.
            if (!scan.AddonsXml.ContainsKey(l.Key) || scan.Tree?.Find(l.Key) is not { } t
                || WindowerAddonTree.ReadmeLink(t, file.Branch) is not { } link) return l;

            return l with { Docs = new(AddonDocsKind.Link, link) };
        }
    }

    // Names the list holds that aren't among the known ones, each once
    private static List<string> Missing(IEnumerable<string> listed, IEnumerable<string> known)
    {
        // Seeding the set with the known names means Add fails both for a known name and for a
        // repeat, so each unknown name comes out once. For example, listed ["a", "A", "b", ""]
        // with known ["b"] gives ["a"].
        var seen = new HashSet<string>(known, StringComparer.OrdinalIgnoreCase);
        return [.. listed.Where(n => !string.IsNullOrWhiteSpace(n) && seen.Add(n))];
    }

    /// <summary>The page for an Ashita game whose boot configuration is
    /// <paramref name="bootName"/>, or empty where that isn't usable yet.</summary>
    private static AddonsPage BuildAshita(string dir, string? bootName, AshitaScan? scan, bool autoLogin)
    {
        // This is checked again because Build can reach here without a scan, and the boot file may
        // have gone since.
        if (string.IsNullOrWhiteSpace(bootName)) return AddonsPage.Empty("Choose a boot configuration under Windower/Ashita first.");
        var boot = AddonSwitches.BootPath(dir, bootName);
        if (!File.Exists(boot))
            return AddonsPage.Empty($"The boot configuration {bootName} isn't in Ashita's config\\boot folder any more. Choose another one under Windower/Ashita.");

        scan ??= ScanAshita(dir);

        var page = new AddonsPage
        {
            Platform = ThirdPartyHook.Ashita,
            Key = bootName,
            Display = AshitaBootFiles.ShownName(dir, bootName),
            Intro = "Turn addons and plugins on or off for this boot configuration. Changes save straight away.",
        };

        AshitaBootConfig config;
        try { config = AshitaBootConfig.Load(boot); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Warning(ex, "Could not read the Ashita boot configuration {Boot}", bootName);
            return AddonsPage.Empty($"Provenance couldn't read the boot configuration {bootName}. If it's open in another program, close it and come back to this page.");
        }

        // A file Ashita ships to be copied isn't edited in place - the rows show what
        // it enables but can't be switched, and the page names why
        bool readOnly = AshitaBootFiles.IsShippedExample(bootName);
        // Later problems rank differently: a missing script doesn't replace this message, but a
        // locked script does.
        if (readOnly) page.Problem = HookFailures.AshitaExampleFile(page.Display);

        AshitaScript script;
        try
        {
            script = AddonSwitches.OpenScript(dir, config.Script);
            // A missing script leaves the page switchable. Only a script that can't be read makes
            // it read-only.
            if (script is null && page.Problem is null)
                    page.Problem = $"The script {config.Script} isn't in Ashita's scripts folder, so Provenance can't read what it loads.";
            // An empty script loads nothing, so each row's state comes from the boot configuration
            // alone.
            script ??= AshitaScript.FromBytes(Array.Empty<byte>(), null);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Locked by another program, not missing
            Log.Warning(ex, "Could not read the Ashita script {Script}", config.Script);
            script = AshitaScript.FromBytes(Array.Empty<byte>(), null);
            readOnly = true;
            page.Problem = ErrorText.Of(ex, $"Provenance couldn't read the script {config.Script}.");
        }

        page.Addons = RowsFor(AddonKind.Addon,
            scan.Addons.Select(a => (a.Listing, a.NotForAshitaV4 ? Badges.NotForV4 : (AddonBadge?)null)),
            script.Addons.Select(a => a.Name), script.Addon);

        page.Plugins = RowsFor(AddonKind.Plugin,
            scan.Plugins.Where(p => p.Kind == AshitaPluginKind.Plugin)
                .Select(p => (p.Listing, AshitaProblem(p))),
            script.Plugins.Select(p => p.Name), script.Plugin);

        // The boot configuration's own polplugins list says which of these are on
        var polConfig = config.PolPlugins;
        var activePolPlugins = scan.Plugins
            .Where(p => p.Kind == AshitaPluginKind.PolPlugin)
            .ToList();
        var polPlugins = activePolPlugins
            .Select(p => PolPluginRow(p))
            .ToList();
        // Names the configuration turns on but the folder lacks become not-installed rows.
        // Takeover names never get one.
        polPlugins.AddRange(Missing(
            polConfig.Where(p => p.On && !AshitaPolPlugins.IsTakeover(p.Name)).Select(p => p.Name),
            activePolPlugins.Select(p => p.Listing.Key))
                .Select(name => MissingPolPluginRow(name)));

        // Usable ones first, then ordered by name
        page.PolPlugins = polPlugins
            .OrderBy(r => r.Incompatible)
                .ThenBy(r => r.Listing.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();

        page.NoAddons = "No addons found in " + Path.Combine(dir, "addons") + ".";
        page.NoPlugins = "No plugins found in " + Path.Combine(dir, "plugins") + ".";
        page.NoPolPlugins = "No PlayOnline plugins found in " + Path.Combine(dir, "polplugins") + ".";
        return page;

        // The row for one addon or plugin, installed or only named by the script
        RowData RowFor(AddonKind kind, AddonListing listing, AshitaLoad state, bool installed, AddonBadge? problem = null)
        {
            var key = listing.Key;
            var badges = new List<AddonBadge>();

            if (!installed) badges.Add(Badges.NotInAshita);
            // BadName applies only to an installed file with no other problem. Assigning it to
            // problem makes the row unusable.
            if (problem is not null) badges.Add(problem);
            else if (installed && !AddonSwitches.Loadable(kind, key)) badges.Add(problem = Badges.BadName);

            // Only for addons: Auto-login does autologin's job
            var replaced = kind == AddonKind.Addon && Replaced(key, "autologin", autoLogin, badges);
            var on = state == AshitaLoad.On;
            var usable = installed && problem is null;
            var byScript = state == AshitaLoad.ByScript;

            return new(kind, listing)
            {
                On = on && !replaced, HasSwitch = !byScript, CanChange = !readOnly && !replaced && (usable || on),
                Badges = badges, Group = byScript ? Groups.ByScript : null,
                Team = AshitaTeam(kind, key), ReplacedByAutoLogin = replaced,
            };
        }

        List<RowData> RowsFor(AddonKind kind,
            IEnumerable<(AddonListing Listing, AddonBadge? Problem)> found, IEnumerable<string> loaded, Func<string, AshitaLoad> state)
        {
            // This is materialised once because it's read twice, once for the rows and once for
            // the known names.
            var found_ = found.ToList();

            return found_
                .Select(f => RowFor(kind, f.Listing, state(f.Listing.Key), installed: true, problem: f.Problem))
                .Concat(Missing(loaded, found_.Select(f => f.Listing.Key))
                    .Select(n => RowFor(kind, AddonListing.Named(n), state(n), installed: false, (AddonBadge?)null)))
                .OrderBy(r => r.Listing.Name, StringComparer.OrdinalIgnoreCase).ToList();
        }

        // On where the boot configuration's polplugins list turns it on
        AshitaLoad PolState(string n) => polConfig.Any(p => Same(p.Name, n) && p.On)
                ? AshitaLoad.On
                : AshitaLoad.Off;

        RowData PolPluginRow(AshitaPlugin p)
        {
            if (!AshitaPolPlugins.IsTakeover(p.Listing.Key))
                return RowFor(AddonKind.PolPlugin, p.Listing, PolState(p.Listing.Key), installed: true, AshitaProblem(p));

            // A takeover polplugin is shown, with the reason, but can't be switched
            return new(AddonKind.PolPlugin, p.Listing with { Description = AshitaPolPlugins.IncompatibleReason(p.Listing.Key) })
            {
                CanChange = false, Incompatible = true,
                Badges = [Badges.Incompatible],
                Team = AshitaTeam(AddonKind.PolPlugin, p.Listing.Key),
            };
        }

        // One the boot configuration turns on that isn't in the polplugins folder
        RowData MissingPolPluginRow(string name) => RowFor(AddonKind.PolPlugin, AddonListing.Named(name), AshitaLoad.On, installed: false, null);
    }

    /// <summary>"Ashita" for a name Ashita ships; otherwise <see langword="null"/>.</summary>
    private static string? AshitaTeam(AddonKind kind, string name) => (kind switch
    {
        AddonKind.Addon => AshitaShipped.IsAddon(name),
        AddonKind.Plugin => AshitaShipped.IsPlugin(name),
        _ => AshitaShipped.IsPolPlugin(name),
    }) ? "Ashita" : null;
    private static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    /// <summary>Whether Auto-login replaces <paramref name="addon"/> for this row,
    /// badging the row where it does.</summary>
    private static bool Replaced(string key, string addon, bool autoLogin, List<AddonBadge> badges)
    {
        // The match ignores case, and nothing is replaced while Auto-login is off.
        if (!autoLogin || !Same(key, addon)) return false;
        badges.Add(Badges.Replaced);
        return true;
    }

    // How a reason for a name that loads whatever the list says begins
    private const string LoadedBy = "already loaded by ";

    /// <summary>Why a name loads whatever the list says - skipped at launch with a
    /// reason, or loaded by the profile's own init command - keyed by name.</summary>
    private static Dictionary<string, string> Reasons(string dir, WindowerProfile profile, WindowerScan scan,
        AddonKind kind, List<string> names)
    {
        var list = kind == AddonKind.Addon
            ? new WindowerAddonList { Addons = names }
            : new WindowerAddonList { Plugins = names };
        var reasons = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Every name is passed as listed, so what ForLaunch skips or leaves to the init command is
        // exactly the set of rows whose switch wouldn't change what loads.
        var launch = WindowerAddonList.ForLaunch(dir, profile, list, scan.Plugins, scan.Addons, null);

        foreach (var skipped in launch.Skipped)
        {
            // Each skipped entry reads "name (reason)". The last " (" is used, so a name that
            // itself holds " (" stays whole, and open > 0 rules out an empty name. For example, "x
            // (y)" gives key "x" and reason "y".
            var open = skipped.LastIndexOf(" (", StringComparison.Ordinal);
            if (open > 0 && skipped.EndsWith(')'))
                reasons.TryAdd(skipped[..open], skipped[(open + 2)..^1]);
        }

        // TryAdd keeps the reason from a skip over the init command's, since skips are read first.
        foreach (var name in kind == AddonKind.Addon ? launch.InitCommandAddons : launch.InitCommandPlugins)
            reasons.TryAdd(name, $"{LoadedBy}the profile's init command");

        return reasons;
    }

    /// <summary>Why Ashita won't load this plugin - made for an older Ashita, or for
    /// another Ashita - or <see langword="null"/> for one Ashita can load.</summary>
    private static AddonBadge? AshitaProblem(AshitaPlugin p) => p is { Outdated: true, InterfaceVersion: { } v }
        ? Badges.Outdated("Ashita " + v.ToString("0.00", CultureInfo.InvariantCulture))
        : p?.ForOtherAshita is true ? Badges.OtherAshita : null;

    /// <summary>Why Windower won't load this plugin - made for an older interface, or
    /// needing a newer Windower - or <see langword="null"/> for one Windower loads.</summary>
    private static AddonBadge? WindowerProblem(WindowerPluginInfo p) => p is { Outdated: true, InterfaceVersion: { } v }
        ? Badges.Outdated(WindowerPlugins.InterfaceName(v))
        : p?.NeedsNewerWindower is true ? Badges.OtherWindower : null;

    /// <summary>Whether a name is in a list, ignoring case.</summary>
    internal static bool InList(List<string> names, string name) =>
        names.Contains(name, StringComparer.OrdinalIgnoreCase);
}

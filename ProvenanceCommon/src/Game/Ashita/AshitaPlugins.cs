using System.Buffers.Binary;
using System.Globalization;
using Provenance.Common.Game.ThirdParty;

namespace Provenance.Common.Game.Ashita;

/// <param name="Listing"><see cref="ThirdPartyHook.Ashita"/>'s plugins.</param>
/// <param name="Kind">How it loads.</param>
/// <param name="Version">
/// Its declared build, where it declares one: <see langword="null"/> for a
/// plugin that predates the vtable.
/// </param>
/// <param name="InterfaceVersion">The ABI it was built against.</param>
/// <param name="ForOtherAshita">
/// Built against an Ashita core this instance won't load it into.
/// </param>
public sealed record AshitaPlugin(
	AddonListing Listing,
	AshitaPluginKind Kind,
	double? Version,
	double? InterfaceVersion,
	bool ForOtherAshita)
{
	/// <summary>Built against an older core than this instance's.</summary>
	public bool Outdated { get; init; }
}

public static class AshitaPlugins
{


	/// <summary>
	/// The interface version assumed when the core's own export can't be read.
	/// </summary>
	public const double ExpectedInterfaceVersion = 4.3;

	/// <summary>
	/// More than any plugin is, so opening one can't take the launcher with it.
	/// </summary>
	private const long MaxDll = 64L * 1024 * 1024;

	public static IReadOnlyList<AshitaPlugin> Scan(string ashitaDir, IReadOnlyDictionary<string, AddonDocs>? docs = null)
	{
		// Docs are read once per scan when the caller supplies none.
		docs ??= AshitaDocs.Scan(ashitaDir);
		// One core for the whole scan; whether a plugin is current is a
		// comparison, not a PE parse per plugin.
		var core = CoreInterfaceVersion(ashitaDir);
		var found = new List<AshitaPlugin>();
		foreach (var folder in new[] { "plugins", "polplugins" })
		{
			// Per folder: the same name may appear once under plugins and once under polplugins.
			// Within a folder, the top-level dll wins over a folder of that name because files are
			// listed first.
			var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			foreach (var (name, dll) in Dlls(Path.Combine(ashitaDir, folder)))
			{
				if (!seen.Add(name))
					continue;
				try
				{
					if (Read(dll, name, core) is not { } plugin)
						continue;
					// Docs are matched by load name, not by the declared name.
					found.Add(plugin with { Listing = plugin.Listing with { Docs = docs.GetValueOrDefault(name) } });
				}
				catch (Exception)
				{
					// One unreadable file must not hide its siblings in the
					// list.
				}
			}
		}
		// Grouped by kind, then by name.
		return [.. found.OrderBy(p => p.Kind).ThenBy(p => p.Listing.Key, StringComparer.OrdinalIgnoreCase)];
	}

	/// <summary>
	/// The core's build, from its own export, or
	/// <see cref="ExpectedInterfaceVersion"/> when it can't be read.
	/// </summary>
	public static double CoreInterfaceVersion(string ashitaDir)
	{
		try
		{
			// Any failure reading the core falls back to the assumed version.
			if (AshitaPluginMetadata.Load(Path.Combine(ashitaDir, "Ashita.dll"), MaxDll) is { } pe
				&& pe.Exports.TryGetValue("GetInterfaceVersion", out var rva)
				&& pe.ExportedDouble(rva) is { } version)
			{
				return version;
			}
		}
		catch (Exception) { }
		return ExpectedInterfaceVersion;
	}


	/// <summary>Top-level <c>.dll</c>s and one level of folder<hyphen />per<hyphen />plugin.</summary>
	private static List<(string name, string dll)> Dlls(string dir)
	{
		var found = new List<(string, string)>();
		try
		{
			foreach (var f in Directory.EnumerateFiles(dir))
				if (Path.GetExtension(f).Equals(".dll", StringComparison.OrdinalIgnoreCase))
					found.Add((Path.GetFileNameWithoutExtension(f), f));
			foreach (var d in Directory.EnumerateDirectories(dir))
			{
				// A folder without a dll of its own name is not a plugin.
				var name = Path.GetFileName(d);
				var dll = Path.Combine(d, name + ".dll");
				if (File.Exists(dll))
					found.Add((name, dll));
			}
		}
		// A missing or unreadable folder keeps what was found so far.
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
		return found;
	}

	/// <summary>
	/// Everything a plugin declared, or <see langword="null"/> for a DLL that
	/// is not one (a mod's own <c>.dll</c> in the same folder). A plugin
	/// exported under neither name is not one, because Ashita enumerates
	/// nothing else.
	/// </summary>
	private static AshitaPlugin? Read(string dll, string loadName, double core) =>
		Read(AshitaPluginMetadata.Load(dll, MaxDll), dll, loadName, core);

	/// <summary>Reads metadata already held in memory, without touching disk.</summary>
	internal static AshitaPlugin? Read(byte[] bytes, string dll, string loadName, double core) =>
		Read(AshitaPluginMetadata.Parse(bytes), dll, loadName, core);

	private static AshitaPlugin? Read(AshitaPluginMetadata? pe, string dll, string loadName, double core)
	{
		if (pe is null)
			return null;
		var exports = pe.Exports;
		// A DLL exporting both factories is classed as a POL plugin.
		var kind = exports.ContainsKey("expCreatePolPlugin") ? AshitaPluginKind.PolPlugin
			: exports.ContainsKey("expCreatePlugin") ? AshitaPluginKind.Plugin
			: (AshitaPluginKind?)null;
		if (kind is null)
			return null;
		// Without this export the interface version is null, so the plugin is neither for another
		// core nor outdated.
		var interfaceVersion = exports.TryGetValue("expGetInterfaceVersion", out var rva) ? pe.ExportedDouble(rva) : null;
		// With no vtable, the load name is the display name and there is no version.
		var declared = pe.Vtable();
		var listing = new AddonListing(
			loadName,
			AddonListing.Clean(declared?.name) ?? loadName,
			declared?.version.ToString("0.00", CultureInfo.InvariantCulture),
			AddonListing.Clean(declared?.author),
			AddonListing.Clean(declared?.link),
			dll);
		return new(
			listing,
			kind.Value,
			declared?.version,
			interfaceVersion,
			interfaceVersion is { } seen && seen != core)
		{
			// Only an interface version below the core's counts as outdated.
			Outdated = interfaceVersion is { } old && old < core,
		};
	}
}

public static class AshitaPolPlugins
{
	/// <summary>
	/// POL plugins that each do what the launcher already does itself.
	/// </summary>
	private static readonly (string name, string? note)[] Takeovers =
	[
		("autopol", "Provenance logs you in itself."),
		("quicky", "Provenance takes you into the game itself."),
		("extraslots", "Provenance manages your accounts itself."),
	];

	public static IReadOnlyList<string> TakeoverNames { get; } = [.. Takeovers.Select(t => t.name)];

	public static bool IsTakeover(string polPlugin) =>
		Takeovers.Any(t => t.name.Equals(polPlugin, StringComparison.OrdinalIgnoreCase));

	/// <summary>
	/// Every name gets a reason; a name that is not a takeover gets the generic text.
	/// </summary>
	public static string? IncompatibleReason(string polPlugin) =>
		Takeovers.FirstOrDefault(t => t.name.Equals(polPlugin, StringComparison.OrdinalIgnoreCase)).note
		?? "Provenance does this itself.";
}

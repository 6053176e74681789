/*
 * Stores per-profile addon and plugin selections and works out what a profile actually loads. A
 * profile either uses the global selection from the settings file, merged with optional extras, or
 * its own stored list, which is copied with blank names dropped. Static helpers keep the
 * per-profile dictionary in step when profiles are renamed, duplicated or pruned. ForLaunch turns
 * the effective list into launch lists, and records each rejected name in a skipped list with a
 * reason.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Provenance.Common.Game.Windower
{
	public sealed class WindowerAddonList
	{
		/// <summary>
		/// When true, Effective ignores this profile's own Addons and Plugins and uses the global
		/// selection instead.
		/// </summary>
		public bool UseGlobal { get; set; } = true;

		public List<string> Addons { get; set; } = new();

		public List<string> Plugins { get; set; } = new();

		public WindowerAddonList Copy()
		{
			return new WindowerAddonList
			{
				UseGlobal = UseGlobal,
				Addons = Clean(Addons),
				Plugins = Clean(Plugins)
			};
		}

		/// <summary>
		/// Returns a new list without empty or whitespace names, so the result never shares the
		/// source list; a null input gives an empty list.
		/// </summary>
		private static List<string> Clean(List<string>? names)
		{
			return names?.Where(n => !string.IsNullOrWhiteSpace(n)).ToList() ?? new List<string>();
		}

		public static WindowerAddonList Global(WindowerSettingsFile settings, WindowerAddonList? extras = null)
		{
			return new WindowerAddonList
			{
				UseGlobal = true,
				Addons = Merge(settings.Addons, extras?.Addons),
				Plugins = Merge(settings.Plugins, extras?.Plugins)
			};
		}

		/// <summary>
		/// Settings names come first, unchanged; extras are added only if they are not already
		/// there, ignoring case, and duplicates among extras collapse. Example: settings [A] with
		/// extras [a, B, b] gives [A, B].
		/// </summary>
		private static List<string> Merge(List<string> names, List<string>? extras)
		{
			var result = new List<string>();
			result.AddRange(names);
			result.AddRange(Clean(extras).Where(n => !names.Contains(n, StringComparer.OrdinalIgnoreCase))
				.Distinct(StringComparer.OrdinalIgnoreCase));
			return result;
		}

		public static WindowerAddonList Effective(
			WindowerSettingsFile settings,
			IReadOnlyDictionary<string, WindowerAddonList>? lists,
			string profileName,
			WindowerAddonList? extras = null)
		{
			// Falls back to the global selection when there is no dictionary, no entry for the
			// profile, a null entry, or an entry that opts into global.
			if (lists == null || !lists.TryGetValue(profileName, out var list) || list == null || list.UseGlobal)
				return Global(settings, extras);
			return list.Copy();
		}

		public static void Renamed(IDictionary<string, WindowerAddonList> lists, string oldName, string newName)
		{
			// Without this return, removing newName would delete the only entry.
			if (oldName == newName) return;
			// A stale list under the new name is dropped first, so a profile without its own list
			// does not inherit one.
			lists.Remove(newName);
			if (lists.Remove(oldName, out var list) && list != null)
				lists[newName] = list;
		}

		public static void Duplicated(IDictionary<string, WindowerAddonList> lists, string source, string copy)
		{
			// Clearing first leaves the copy on the global selection when the source has no list
			// of its own.
			lists.Remove(copy);
			if (lists.TryGetValue(source, out var list) && list != null)
				lists[copy] = list.Copy();
		}

		public static void Prune(IDictionary<string, WindowerAddonList> lists, WindowerSettingsFile settings)
		{
			// When settings cannot be saved, every list is kept.
			if (!settings.CanSave) return;
			// The match is case-sensitive, so keys that differ from a profile name only in case
			// are removed.
			var names = settings.Profiles.Select(p => p.Name).ToHashSet(StringComparer.Ordinal);
			foreach (var key in lists.Where(kv => kv.Value == null || !names.Contains(kv.Key)).Select(kv => kv.Key).ToList())
				lists.Remove(key);
		}

		public const string OutdatedReason = "outdated";
		public const string NewerReason = "made for a newer Windower";

		// What to actually load at launch.
		public static WindowerLaunchLists ForLaunch(
			string windowerDir,
			WindowerProfile profile,
			WindowerAddonList effective,
			IReadOnlyList<WindowerPluginInfo>? plugins = null,
			IReadOnlyList<WindowerAddonInfo>? addons = null,
			IReadOnlyCollection<string>? leaveOut = null)
		{
			plugins ??= WindowerPlugins.Scan(windowerDir);
			// Required manifest plugins are sent whether or not they are ticked.
			var required = plugins.Where(p => p.InManifest && p.Required)
				.Select(p => p.Listing.Key).ToList();
			var skipped = new List<string>();
			var ticked = Clean(effective.Plugins).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
			var tickedAddons = Clean(effective.Addons).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
			var sendPlugins = new List<string>();
			foreach (var name in ticked)
			{
				var p = plugins.FirstOrDefault(x => x.Listing.Key.Equals(name, StringComparison.OrdinalIgnoreCase));
				// Required plugins are skipped here because they already go out through the
				// required list.
				if (p != null && p.Required) continue;
				// Outdated is checked before NeedsNewerWindower, so a plugin flagged both ways is
				// reported as outdated.
				if (p != null && p.Installed && p.IsWindowerPlugin && p.Outdated)
					skipped.Add(name + " (" + OutdatedReason + ")");
				else if (p != null && p.Installed && p.IsWindowerPlugin && p.NeedsNewerWindower)
					skipped.Add(name + " (" + NewerReason + ")");
				else if (p != null && p.Installed && p.IsWindowerPlugin)
					sendPlugins.Add(p.Listing.Key);
				else skipped.Add(name + (p != null && p.Installed ? " (not a Windower plugin)" : " (not installed)"));
			}
			// Reorders the accepted plugins to follow the scan order instead of the ticked order.
			sendPlugins = plugins.Select(p => p.Listing.Key)
				.Where(sendPlugins.Contains).ToList();

			addons ??= WindowerAddons.Scan(windowerDir);
			var sendAddons = new List<string>();
			foreach (var name in tickedAddons)
			{
				if (leaveOut != null && leaveOut.Contains(name, StringComparer.OrdinalIgnoreCase))
				{
					skipped.Add(name + " (Auto-login is on)");
					continue;
				}

				var a = addons.FirstOrDefault(x => x.Listing.Key.Equals(name, StringComparison.OrdinalIgnoreCase));
				if (a != null)
					sendAddons.Add(a.Listing.Key);
				else
					skipped.Add(name + " (addon not installed)");
			}

			var (pluginScript, addonScript) = ScriptLoads.Read(windowerDir, profile.InitCommand);
			foreach (var name in sendPlugins.ToList())
			{
				// Drops a name that something other than the init command already loads, and
				// reports who loads it.
				var note = LoadedElsewhere(name, pluginScript);
				if (note == null) continue;
				sendPlugins.Remove(name);
				skipped.Add(note);
			}
			foreach (var name in sendAddons.ToList())
			{
				var note = LoadedElsewhere(name, addonScript);
				if (note == null) continue;
				sendAddons.Remove(name);
				skipped.Add(note);
			}

			// Anything the profile's init command loads is sent even if it wasn't ticked, unless it is left out.
			var initAddons = addons
				.Where(a => addonScript.GetValueOrDefault(a.Listing.Key) == "the profile's init command"
					&& (leaveOut == null || !leaveOut.Contains(a.Listing.Key, StringComparer.OrdinalIgnoreCase)))
				.Select(a => a.Listing.Key)
				.ToList();
			// Init-loaded addons go after the ticked ones, leaving out names already present,
			// ignoring case.
			sendAddons.AddRange(initAddons.Where(n => !sendAddons.Contains(n, StringComparer.OrdinalIgnoreCase)));

			// Init-loaded plugins must pass the same install, type, required and version checks as
			// ticked ones, but failures here are not added to skipped.
			var pluginsFromInit = plugins
				.Where(p => p != null && p.Installed && p.IsWindowerPlugin && !p.Required && !p.Outdated && !p.NeedsNewerWindower && pluginScript.GetValueOrDefault(p.Listing.Key) == "the profile's init command")
				.Select(p => p.Listing.Key)
				.ToList();
			// Merges both plugin sets back into scan order.
			sendPlugins = plugins.Select(p => p.Listing.Key)
				.Where(n => sendPlugins.Contains(n) || pluginsFromInit.Contains(n)).ToList();

			return new WindowerLaunchLists(required, sendPlugins, sendAddons, skipped) { InitCommandAddons = initAddons, InitCommandPlugins = pluginsFromInit };
		}

		/// <summary>
		/// Gives "name (already loaded by X)" when another loader is listed; it gives null for
		/// names that are not listed and for init-command loads.
		/// </summary>
		internal static string? LoadedElsewhere(string name, Dictionary<string, string> loaded)
		{
			return loaded.TryGetValue(name, out var by) && by != "the profile's init command"
				? name + " (already loaded by " + by + ")" : null;
		}
	}
}

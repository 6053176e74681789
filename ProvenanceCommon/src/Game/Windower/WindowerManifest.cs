using System.IO;
using System.Xml.Linq;

using Provenance.Common.IO;

namespace Provenance.Common.Game.Windower
{
	/// <summary>One plugin as the Windower update manifest names it.</summary>
	public sealed record WindowerPlugin(
		string Name, Version Version, string Description, bool Resources, bool Required, bool Hidden);

	/// <summary>The parsed Windower update manifest.</summary>
	public sealed class WindowerManifest
	{
		private WindowerManifest(Version launcher, Version hook, IReadOnlyList<WindowerPlugin> plugins)
		{
			LauncherVersion = launcher;
			HookVersion = hook;
			Plugins = plugins;
		}

		/// <summary>The current Windower release.</summary>
		public Version LauncherVersion { get; }

		/// <summary>The current FFXI hook release.</summary>
		public Version HookVersion { get; }

		/// <summary>Every plugin the manifest names.</summary>
		public IReadOnlyList<WindowerPlugin> Plugins { get; }

		/// <summary>Where the last manifest check left its result.</summary>
		public static string CachePath(string windowerDir)
		{
			return Path.Combine(windowerDir, "updates", "manifest.xml");
		}

		/// <summary>The manifest the last check left behind.</summary>
		public static WindowerManifest LoadCached(string windowerDir)
		{
			return Load(CachePath(windowerDir));
		}

		/// <summary>One manifest, or nothing when the file cannot be read as one.</summary>
		public static WindowerManifest Load(string file)
		{
			XDocument doc = TextFiles.LoadXml(file);
			return (doc == null) ? null : Parse(doc);
		}

		/// <summary>One manifest, read from its XML.</summary>
		public static WindowerManifest Parse(XDocument doc)
		{
			// A document without a root gives the empty manifest rather than nothing. Only an
			// unreadable file makes Load return nothing.
			if (doc.Root == null)
			{
				return Empty;
			}
			List<WindowerPlugin> plugins = new List<WindowerPlugin>();
			// A missing plugins element gives a manifest with no plugins.
			foreach (XElement e in doc.Root.Element("plugins")?.Elements("plugin") ?? Array.Empty<XElement>())
			{
				// Entries without a name, or with only spaces, are skipped. Other entries keep a
				// version of nothing when theirs does not parse.
				string name = ((string)e.Element("name"))?.Trim();
				if (string.IsNullOrEmpty(name))
				{
					continue;
				}
				plugins.Add(new WindowerPlugin(name, ParseVersion((string)e.Element("version")),
					WindowerText.Spaces((string)e.Element("description") ?? ""),
					Flag(e.Element("resources")), Flag(e.Element("required")), Flag(e.Element("hidden"))));
			}
			// A missing or unreadable launcher or hook version becomes 0.0, so comparing against
			// it never meets nothing.
			return new WindowerManifest(
				ParseVersion((string)doc.Root.Element("launcher")?.Element("version")) ?? new Version(),
				ParseVersion((string)doc.Root.Element("hook")?.Element("version")) ?? new Version(),
				plugins);
		}

		/// <summary>The named plugin, ignoring case.</summary>
		public WindowerPlugin Find(string name)
		{
			return WindowerText.FindByName(Plugins, p => p.Name, name);
		}

		/// <summary>Every resource file the file names.</summary>
		public static IReadOnlyList<string> ParseRes(XDocument doc)
		{
			// Takes the text of every child of the root, whatever the element is named.
			return doc.Root?.Elements().Select(e => e.Value).ToList() ?? new List<string>();
		}

		/// <summary>A manifest version, or nothing when it is not one.</summary>
		public static Version ParseVersion(string text)
		{
			// Version.TryParse needs at least a major and a minor part, so "2" gives nothing while
			// "2.0" parses.
			return Version.TryParse(text, out Version v) ? v : null;
		}

		private static bool Flag(XElement e)
		{
			// A missing element is false. Case and outer spaces are ignored, so " TRUE " and "1"
			// are true, and any other text is false.
			string text = e?.Value.Trim().ToLowerInvariant();
			return text == "true" || text == "1";
		}

		/// <summary>A manifest that names nothing, before one loads.</summary>
		public static WindowerManifest Empty { get; } = new WindowerManifest(
			new Version(), new Version(), Array.Empty<WindowerPlugin>());
	}
}

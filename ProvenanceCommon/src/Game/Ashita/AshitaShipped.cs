using System;
using System.Collections.Generic;

namespace Provenance.Common.Game.Ashita;

/// <summary>
/// The extensions that ship with Ashita 4: the addons in the root's <c>addons/</c>, the plugins
/// in its <c>plugins/</c>, and the PoL plugins.
/// </summary>
public static class AshitaShipped
{
	/// <summary>The shipped addons.</summary>
	private static readonly HashSet<string> Addons = new(StringComparer.OrdinalIgnoreCase)
	{
		"actionparse", "activemon", "affinity", "ahcolors", "ahgo", "allmaps", "aspect",
		"autojoin", "autologin", "autorespond",
		"blucheck", "blumon", "blusets", "cartographer", "casper", "cfhblock", "chamcham",
		"changecall", "chatfix", "chatmon", "checker", "chime", "cleancs", "clearcolor",
		"clock", "config", "craftmon", "crosshair",
		"debuff", "distance", "drawdistance", "enternity", "equipmon", "fastswap", "filterless",
		"filters", "filterscan", "fps", "freemem", "gateway", "hideconsole", "hideobs",
		"hideparty", "hideui", "ime", "imguistyle", "instantah", "instantchat",
		"invmon", "itemwatch", "links", "logincmd", "logs", "macrofix", "mapdot",
		"minimapmon", "mipmap", "move", "namecolors", "nokb", "nomad", "noname", "onevent",
		"paranormal", "peekaboo", "petinfo", "quicksets", "recast", "renamer", "repeater",
		"sexchange", "singlerace", "skeletonkey", "stepdialog", "stfu", "timestamp", "tokens",
		"tparty", "trimspells", "truesight", "watchdog",
	};

	/// <summary>The shipped plugins.</summary>
	private static readonly HashSet<string> Plugins = new(StringComparer.OrdinalIgnoreCase)
	{
		"addons", "hardwaremouse", "minimap", "screenshot", "thirdparty", "toon", "winefix",
	};

	/// <summary>The shipped PoL plugins.</summary>
	private static readonly HashSet<string> PolPlugins = new(StringComparer.OrdinalIgnoreCase)
	{
		"extraslots", "quicky", "sandbox",
	};

	/// <summary>True if it's one of those addons.</summary>
	public static bool IsAddon(string name) => Addons.Contains(name);

	/// <summary>True if it's one of those plugins.</summary>
	public static bool IsPlugin(string name) => Plugins.Contains(name);

	/// <summary>True if it's one of those PoL plugins.</summary>
	public static bool IsPolPlugin(string name) => PolPlugins.Contains(name);
}

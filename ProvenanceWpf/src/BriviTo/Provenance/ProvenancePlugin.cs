/*
 * Labels item and equipment descriptions with the content they came from. On Awake the plugin
 * binds its settings, applies the Harmony patches in this assembly and defers BuildMap until the
 * game has finished loading. BuildMap walks every loaded content pack and maps each description
 * token to an origin name. Along the way it binds per-origin color and display-name settings.
 * Three postfixes on Language lookups hand each token and its result to TryAppend, which adds a
 * colored origin line when the token is mapped. Until BuildMap runs the map is empty, so lookups
 * pass through unchanged.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using RoR2;
using RoR2.ContentManagement;
using RoR2.ExpansionManagement;

namespace BriviTo.Provenance
{
    [BepInPlugin(GUID, NAME, VERSION)]
    public class ProvenancePlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony instance id, so the patches applied below are grouped under
        /// this id.
        /// </summary>
        public const string GUID = "BriviTo.Provenance";
        public const string NAME = "Provenance";
        public const string VERSION = "1.0.1";

        internal static BepInEx.Logging.ManualLogSource Log;
        internal static ConfigEntry<bool> CfgEnabled;
        internal static ConfigEntry<bool> CfgShowVanilla;
        internal static ConfigEntry<string> CfgColorHex;
        /// <summary>
        /// Kept static so the static helpers can bind new per-origin entries long after Awake has
        /// returned.
        /// </summary>
        internal static ConfigFile Cfg;

        void Awake()
        {
            Log = Logger;
            Cfg = Config;

            CfgEnabled = Config.Bind("General", "Enabled", true,
                "Master toggle for appending the origin to item and equipment descriptions.");
            CfgShowVanilla = Config.Bind("General", "Show Origin For Vanilla Items", true,
                "Append the origin for base-game and DLC items too. Base items are labelled "
                + "Risk of Rain 2 and DLC items are labelled with their DLC's name. Turn off "
                + "to only label modded items.");
            CfgColorHex = Config.Bind("Appearance", "Default Label Color", "6B93D6",
                "Default hex color (RRGGBB) for an origin's label. Each origin also gets its "
                + "own entry under [Label Colors] that overrides this.");

            // PatchAll finds the three Language postfix classes at the end of this file through
            // their HarmonyPatch attributes.
            new Harmony(GUID).PatchAll();
            // Content packs are only complete at onLoad, so the map cannot be built here. Until
            // then TokenToSource is empty and TryAppend returns without changing anything.
            RoR2Application.onLoad += BuildMap;
            Log.LogInfo("Provenance " + VERSION + " loaded.");
        }

        // ---- per-origin colors ----

        internal static readonly Dictionary<string, string> TokenToSource = new Dictionary<string, string>();
        /// <summary>
        /// Keyed by the raw origin name, not the sanitized config key. ColorEntryFor fills it so
        /// each origin is bound at most once.
        /// </summary>
        internal static readonly Dictionary<string, ConfigEntry<string>> SourceColor =
            new Dictionary<string, ConfigEntry<string>>();
        internal static readonly Dictionary<string, ConfigEntry<string>> SourceDisplay =
            new Dictionary<string, ConfigEntry<string>>();


        // Baked-in colors so first-time users see a sensible palette.
        static readonly Dictionary<string, string> BakedColors = new Dictionary<string, string>
        {
            { "StandaloneAncientScepter",  "902a7a" },
            { "Sandswept",                 "a6d7d6" },
            { "vanillaVoid",               "e15d9a" },
            { "EXPEDITION",                "cee7fc" },
            { "com.Viliger.EnemiesReturns.ContentProvider", "f8ffb2" },
            { "Dante",                     "9e292f" },
            { "Hunk",                      "7c0e0e" },
            { "Starstorm 2",               "e05d58" },
            { "viliger.ReliableAncientScepterPlugin.ContentPack", "902a7a" },
            { "Survivors of the Void",     "e15d9a" },
            { "Seekers of the Storm",      "6cb28a" },
            { "Alloyed Collective",        "65b4d6" },
            { "Hallowed Concepts",         "a965f5" },
        };

        // Friendly names given a concise display label.
        static readonly Dictionary<string, string> BakedNames = new Dictionary<string, string>
        {
            { "StandaloneAncientScepter",  "Standalone Ancient Scepter" },
            { "vanillaVoid",               "Vanilla Void" },
            { "EXPEDITION",                "Expedition" },
            { "WolfoQoL_Extras",           "WolfoQoL" },
            { "com.Viliger.EnemiesReturns.ContentProvider", "EnemiesReturns" },
            { "viliger.ReliableAncientScepterPlugin.ContentPack", "Reliable Ancient Scepter" },
        };

        // ---- building the token -> origin map once all content is loaded ----

        static void BuildMap()
        {
            // An exception stops the build partway and is only logged. Tokens registered before
            // the failure stay mapped.
            try
            {
                // Only the token map is reset. The color and name dictionaries keep entries from
                // any earlier build.
                TokenToSource.Clear();
                // Read once per build, so toggling it takes effect only when BuildMap runs again.
                bool showVanilla = CfgShowVanilla.Value;
                foreach (ReadOnlyContentPack pack in ContentManager.allLoadedContentPacks)
                {
                    if (!pack.isValid) continue;
                    string id = pack.identifier;
                    // A null identifier counts as modded. ModName then returns null, and Register
                    // drops that pack's items.
                    bool isVanillaPack = id != null && id.StartsWith("RoR2.");
                    if (isVanillaPack && !showVanilla) continue;
                    // Resolved once per pack and shared by all its items and equipment.
                    string modName = isVanillaPack ? null : ModName(id);
                    foreach (ItemDef item in pack.itemDefs)
                    {
                        if (item == null) continue;
                        string tok = item.descriptionToken;
                        if (string.IsNullOrEmpty(tok)) continue;
                        // A token seen in more than one pack keeps the origin of the last pack
                        // visited.
                        Register(tok, isVanillaPack ? VanillaSource(item.requiredExpansion) : modName);
                    }
                    foreach (EquipmentDef eq in pack.equipmentDefs)
                    {
                        if (eq == null) continue;
                        string tok = eq.descriptionToken;
                        if (string.IsNullOrEmpty(tok)) continue;
                        Register(tok, isVanillaPack ? VanillaSource(eq.requiredExpansion) : modName);
                    }
                }
                // The source count includes origins bound by any earlier build, not just this one.
                Log.LogInfo("Mapped " + TokenToSource.Count + " descriptions across " + SourceColor.Count + " sources.");
            }
            catch (Exception e)
            {
                Log.LogError("Failed to build source map: " + e);
            }
        }

        static void Register(string token, string source)
        {
            // Items with no resolvable origin are left unlabelled and get no config entries.
            if (string.IsNullOrEmpty(source)) return;
            TokenToSource[token] = source;
            ColorEntryFor(source);
            DisplayEntryFor(source);
        }


        /// <summary>
        /// Without an expansion the item is treated as base game. Otherwise it uses the localized
        /// expansion name, then the asset name, then the base-game label. A lookup equal to the
        /// token itself counts as unresolved. The name is fixed in the language active when
        /// BuildMap runs.
        /// </summary>
        static string VanillaSource(ExpansionDef exp)
        {
            if (exp == null) return "Risk of Rain 2";
            string tok = exp.nameToken;
            if (!string.IsNullOrEmpty(tok))
            {
                string s = Language.GetString(tok);
                if (!string.IsNullOrEmpty(s) && s != tok) return s;
            }
            if (!string.IsNullOrEmpty(exp.name)) return exp.name;
            return "Risk of Rain 2";
        }

        /// <summary>
        /// Treats the pack identifier as a BepInEx plugin GUID and prefers that plugin's metadata
        /// name. If no plugin matches, the name is empty, or the lookup throws, the identifier
        /// itself is returned.
        /// </summary>
        static string ModName(string identifier)
        {
            if (string.IsNullOrEmpty(identifier)) return null;
            try
            {
                PluginInfo info;
                if (BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue(identifier, out info)
                    && info != null && info.Metadata != null)
                {
                    string resolved = info.Metadata.Name;
                    if (!string.IsNullOrEmpty(resolved)) return resolved;
                }
            }
            catch { /* fall through */ }
            return identifier;
        }

        /// <summary>
        /// Defaults to the baked color if there is one, else to the general default hex as it
        /// stands at first bind. A value already saved in the config file takes precedence over
        /// either default.
        /// </summary>
        static ConfigEntry<string> ColorEntryFor(string source)
        {
            ConfigEntry<string> existing;
            if (SourceColor.TryGetValue(source, out existing)) return existing;
            string baked;
            string def = BakedColors.TryGetValue(source, out baked) ? baked : CfgColorHex.Value;
            ConfigEntry<string> ent = Cfg.Bind("Label Colors", SanitizeKey(source), def,
                "Text color (RRGGBB) of the \"" + source + "\" label.");
            SourceColor[source] = ent;
            return ent;
        }

        /// <summary>
        /// Same pattern as ColorEntryFor. The default is the baked friendly name, or the origin
        /// string itself.
        /// </summary>
        static ConfigEntry<string> DisplayEntryFor(string source)
        {
            ConfigEntry<string> existing;
            if (SourceDisplay.TryGetValue(source, out existing)) return existing;
            string baked;
            string def = BakedNames.TryGetValue(source, out baked) ? baked : source;
            ConfigEntry<string> ent = Cfg.Bind("Display Names", SanitizeKey(source), def,
                "Text shown for the \"" + source + "\" label. Change it to rename how this origin appears.");
            SourceDisplay[source] = ent;
            return ent;
        }

        /// <summary>
        /// Removes characters that would break an INI key or section. For example, "[My=Mod]"
        /// becomes "MyMod". Input that is empty, or empty after stripping and trimming, becomes
        /// "Unknown".
        /// </summary>
        static string SanitizeKey(string s)
        {
            if (string.IsNullOrEmpty(s)) return "Unknown";
            StringBuilder sb = new StringBuilder(s.Length);
            foreach (char c in s)
                if (c != '=' && c != '\n' && c != '\r' && c != '\t' && c != '\\' && c != '"'
                    && c != '\'' && c != '[' && c != ']') sb.Append(c);
            string r = sb.ToString().Trim();
            return string.IsNullOrEmpty(r) ? "Unknown" : r;
        }

        /// <summary>
        /// Falls back to the raw origin when the display entry is missing or blank. Example:
        /// "Sandswept" with default settings gives
        /// "\n\n&lt;color=#a6d7d6&gt;Sandswept&lt;/color&gt;". The color text is inserted without
        /// validation.
        /// </summary>
        internal static string SuffixFor(string source)
        {
            string text;
            ConfigEntry<string> dEnt;
            text = SourceDisplay.TryGetValue(source, out dEnt) && !string.IsNullOrEmpty(dEnt.Value)
                ? dEnt.Value
                : source;
            string color;
            ConfigEntry<string> cEnt;
            color = SourceColor.TryGetValue(source, out cEnt) ? cEnt.Value : CfgColorHex.Value;
            return "\n\n<color=#" + color + ">" + text + "</color>";
        }

        /// <summary>
        /// Checks the master toggle on every call, so disabling it takes effect without rebuilding
        /// the map.
        /// </summary>
        internal static void TryAppend(string token, ref string result)
        {
            if (!CfgEnabled.Value) return;
            if (result == null || token == null) return;
            string source;
            if (!TokenToSource.TryGetValue(token, out source)) return;
            string suffix = SuffixFor(source);
            // Guard against double-append when more than one lookup fires for the same text.
            if (result.EndsWith(suffix, StringComparison.Ordinal)) return;
            result = result + suffix;
        }
    }
    
    /// <summary>
    /// Harmony binds the postfix's token and __result parameters by name. Assigning __result
    /// replaces what every GetString(string) caller receives.
    /// </summary>
    [HarmonyPatch(typeof(Language), nameof(Language.GetString), new Type[] { typeof(string) })]
    internal static class Language_GetString_Patch
    {
        static void Postfix(string token, ref string __result)
        {
            ProvenancePlugin.TryAppend(token, ref __result);
        }
    }

    /// <summary>
    /// Runs after formatting, so the label is appended to the already formatted text.
    /// </summary>
    [HarmonyPatch(typeof(Language), nameof(Language.GetStringFormatted), new Type[] { typeof(string), typeof(object[]) })]
    internal static class Language_GetStringFormatted_Patch
    {
        static void Postfix(string token, ref string __result)
        {
            ProvenancePlugin.TryAppend(token, ref __result);
        }
    }

    /// <summary>Also route the explicit-token lookup.</summary>
    [HarmonyPatch(typeof(Language), nameof(Language.GetLocalizedStringByToken))]
    internal static class Language_GetLocalizedStringByToken_Patch
    {
        /// <summary>
        /// Appends the same suffix as the other two patches. If one of the other patched lookups
        /// returns this text again, the EndsWith guard in TryAppend prevents a second suffix.
        /// </summary>
        static void Postfix(string token, ref string __result)
        {
            ProvenancePlugin.TryAppend(token, ref __result);
        }
    }
}

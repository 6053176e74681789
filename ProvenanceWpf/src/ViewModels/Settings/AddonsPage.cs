/*
 * Holds the state of an add-ons settings page in public fields with defaults, including three
 * separately kept row lists and a lock flag.
 */
using System.Collections.Generic;

namespace Provenance.Wpf.ViewModels.Settings;

internal sealed class AddonsPage
{
    public string Message;
    public string Problem;

    public Common.Game.ThirdParty.ThirdPartyHook Platform;
    public string Intro = "";
    public bool UseGlobal = true;
    public string Key = "";
    public string Display = "";
    public string Branch = "stable";
    public List<RowData> Addons = new();
    public List<RowData> Plugins = new();
    public List<RowData> PolPlugins = new();
    public bool ListLocked;

    public string NoAddons;
    public string NoPlugins;
    public string NoPolPlugins;
    /// <summary>
    /// Only Message is set here, so Problem, Platform and the three No-strings stay null, while the
    /// three lists start empty.
    /// </summary>
    public static AddonsPage Empty(string message) => new() { Message = message };
}

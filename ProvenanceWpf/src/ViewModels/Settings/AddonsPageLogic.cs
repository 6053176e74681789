/*
 * Immutable records carry an add-on target, a badge's text and tooltip, and a page outcome with an
 * optional note or failure.
 */
using Provenance.Common.Game.ThirdParty;

namespace Provenance.Wpf.ViewModels.Settings;

public sealed record AddonsTarget(ThirdPartyHook Platform, string? Folder, string? Profile);

/// <summary>
/// PluginBadge defaults to false when omitted.
/// </summary>
public sealed record AddonBadge(string Text, string Tip, bool PluginBadge = false);

internal sealed record PageWork(AddonsPage Page, string? Note = null, Exception? Failure = null);

using Microsoft.Win32;
using Provenance.Common.Game.ThirdParty;
using Provenance.Common.PolFormat;

namespace Provenance.Common.Game;

/// <summary>
/// The settings under a registry key, in the shape the rest of the app takes:
/// <see cref="Load"/> can fail, <see cref="Save"/> writes what changed from what was loaded.
/// </summary>
public sealed class RegistryGameStore(PolRegion? region, Func<bool, RegistryKey?>? openKey = null)
	: IGameSettingsStore
{
	/// <summary>The start of every registry store's <see cref="Key"/>.</summary>
	public const string MainKey = "registry";
	public string Key => $"{MainKey}|{region}";
	public ThirdPartyHook? Platform => null;
	public string? ProfileName => null;
	public string? ProfileDisplay => null;
	public bool SameShapeRenderSizes => false;
	public bool ReadOnly => false;

	/// <summary>
	/// openKey takes precedence over region. With neither one, no key opens and Load throws.
	/// </summary>
	private RegistryKey? Open(bool write) =>
		openKey is not null ? openKey(write) :
		region is { } r ? FfxiRegistry.Open(r, write) : null;

	public FfxiSettings Load()
	{
		using var key = Open(false);
		if (key is null)
		{
			// The message depends on whether the game's install folder can be found.
			throw Shown.Mark(new InvalidOperationException(
				region is { } r && PolPaths.TryGetInstallFolder(r, Install.GameProduct.Game) is not null
					? "FINAL FANTASY XI is installed, but it has no saved settings yet. " +
					  "Open the FINAL FANTASY XI Config Tool once as an administrator so " +
					  "it saves them, then open these settings again."
					: "FINAL FANTASY XI isn't installed on this PC, so there are no game " +
					  "settings to change."));
		}
		return FfxiRegistry.LoadFrom(key);
	}

	public FfxiSettings? LoadWindows()
	{
		using var key = Open(false);
		// Unlike Load, a missing key gives defaults instead of throwing.
		return key is null ? FfxiSettings.Defaults() : FfxiRegistry.LoadFrom(key);
	}

	public GameSaveResult Save(FfxiSettings settings, FfxiSettings original)
	{
		using var key = Open(true) ?? throw Shown.Mark(new InvalidOperationException(
			"Provenance couldn't open the FINAL FANTASY XI settings."));
		var back = FfxiRegistry.SaveTo(key, settings, original);
		// The second field is true only when SaveTo returned more than zero.
		return new(back, back > 0);
	}
}

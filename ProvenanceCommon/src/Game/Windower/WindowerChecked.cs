namespace Provenance.Common.Game.Windower;

/// <summary>
/// The answer of an update check, kept with the stamps of the files it was taken from,
/// so it is used only while those files are still what they were.
/// </summary>
internal sealed record WindowerChecked(
	WindowerManifest? Manifest, WindowerStamps Stamps, WindowerUpdateResult? Failed);

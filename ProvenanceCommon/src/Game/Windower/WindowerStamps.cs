namespace Provenance.Common.Game.Windower;

/// <summary>
/// Everything that tells a Windower install apart, each stamped as it was when it was
/// read. The check compares these before it acts, because reading and installing are
/// two steps and the files can change in between: a stamp that no longer matches is a
/// read of something that is no longer there.
/// </summary>
internal readonly record struct WindowerStamps(
	WindowerStamp Hook,
	WindowerStamp Launcher,
	WindowerStamp Manifest,
	WindowerStamp Switch)
{
	public static WindowerStamp Of(string path) => WindowerStamp.Of(path);

	/// <summary>
	/// All four have to be the same; a change to any one of the files means this is not the install
	/// that was read.
	/// </summary>
	public bool Matches(WindowerStamps other) =>
		Hook.Same(other.Hook) && Launcher.Same(other.Launcher) &&
		Manifest.Same(other.Manifest) && Switch.Same(other.Switch);
}

using Provenance.Common.Game.Ashita;
using Provenance.Common.Game.ThirdParty;
using Provenance.Common.Game.Windower;
using Provenance.Common.Settings;

namespace Provenance.Common.Login;

/// <summary>
/// Command-line (-a) launching through Windower or Ashita: a platform is required (no account-default,
/// unlike Retail) and the profile/boot-config names are in OUR space - resolved to real ones via
/// WindowerInstall.Profiles / AshitaBootFiles.Names, with the platform preserved.
/// </summary>
public static class CommandLineLaunch
{
	public const string NeedsPlatform =
		"Logging in from the command line needs Windower or Ashita. Add --windower or --ashita to the command.";

	public static string NoAccount(string name) => "There's no saved account with the handle name " + name
		+ ". Log in with it in Provenance once, then try again.";

	public static string NoProfile(ThirdPartyHook platform, string name) => platform == ThirdPartyHook.Ashita
		? "Ashita has no boot configuration called " + name + "."
		: "Windower has no profile called " + name + ".";

	public static string NotSetUp(ThirdPartyHook platform) =>
		(platform == ThirdPartyHook.Ashita ? "Ashita" : "Windower")
			+ " isn't set up in Provenance yet. Choose its folder in Settings, under Windower/Ashita.";

	/// <summary>The account and platform, settings now. Null with <paramref name="problem"/> on a
	/// mistake. The profile/boot-config is NOT checked here - that needs the platform's folder READ,
	/// which the caller holds off the UI thread until the last secret arrives.</summary>
	public static CommandLineTarget? Resolve(LauncherSettings s, PlayRequest r, out string? problem)
		=> Resolve(s, r, out problem, Look);

	/// <summary>
	/// The seam, so a test can say "Windower has none" without Windower's folder. <paramref name="look"/>
	/// is the reading - the platform's profile and boot-config names - and it abstains by returning null.
	/// </summary>
	internal static CommandLineTarget? Resolve(LauncherSettings s, PlayRequest r, out string? problem,
		Func<ThirdPartyHook, LauncherSettings, Installed?> look)
	{
		problem = null;
		// The account is checked first, so a missing account is reported even when the platform is
		// missing too.
		var account = AccountNames.Find(s.Profiles, r.Handle);
		if (account is null) { problem = NoAccount(r.Handle); return null; }
		// A platform named on the command line wins over the saved one. Anything other than Ashita
		// or Windower, including no platform at all, is refused.
		var platform = r.Platform ?? s.ThirdPartyHookPlatform;
		if (platform is not (ThirdPartyHook.Ashita or ThirdPartyHook.Windower)) { problem = NeedsPlatform; return null; }

		var installed = look(platform, s);
		if (installed is null) { problem = NotSetUp(platform); return null; }
		// With no profile asked for, the install's choices are not consulted and the target
		// carries no folder.
		if (r.Profile is null) return new(account, platform, null, r.Character, r.World);
		// A profile can be named by its folder or by its display name, with case ignored. The
		// first match in list order wins.
		var match = installed.Choices.FirstOrDefault(c => c.Folder.Equals(r.Profile, StringComparison.OrdinalIgnoreCase)
			|| c.Name.Equals(r.Profile, StringComparison.OrdinalIgnoreCase));
		// Choices are value tuples, so no match comes back as a default tuple whose Folder is
		// null.
		if (match.Folder is null) { problem = NoProfile(platform, r.Profile); return null; }
		return new(account, platform, match.Folder, r.Character, r.World);
	}

	private static Installed? Look(ThirdPartyHook platform, LauncherSettings s)
	{
		var target = PlayTarget.For(s, null, platform);
		// The install can disappear between the screen that offered it and this looking at it.
		if (target.Dir is null) return null;
		if (platform == ThirdPartyHook.Ashita)
			return new(AshitaBootFiles.Names(target.Dir).Select(n => (Folder: n.Item1, Name : n.Item2)).ToList());
		var names = WindowerInstall.Profiles(target.Dir);
		// DisplayName is given the whole list, so one profile's shown name can depend on the
		// others.
		return new(names.Select(n => (Folder: n, Name: WindowerInstall.DisplayName(n, names))).ToList());
	}

	public sealed record Installed(IReadOnlyList<(string Folder, string Name)> Choices);
}

using Microsoft.Win32;
using Provenance.Common.PolFormat;

namespace Provenance.Common.Game.Windower
{
	/// <summary>The inputs of one Windower launch.</summary>
	public sealed record WindowerLaunchSetup
	{
		/// <summary>The Windower program folder.</summary>
		public required string WindowerDir { get; init; }

		/// <summary>The profile the selected addon lists live under.</summary>
		public required string ProfileName { get; init; }

		/// <summary>TRUE when the profile is the account's own.</summary>
		public bool ProfileFromAccount { get; init; }

		/// <summary>The FFXI program file the plugins load into.</summary>
		public required string PolExe { get; init; }

		/// <summary>The account's client region.</summary>
		public required PolRegion Region { get; init; }

		/// <summary>The FFXI client root, when one is chosen.</summary>
		public string FfxiDir { get; init; }

		/// <summary>The selected addon list of each launcher plugin.</summary>
		public IReadOnlyDictionary<string, WindowerAddonList> Lists { get; init; }

		/// <summary>The addons every launch loads, whatever plugin runs them.</summary>
		public WindowerAddonList SharedExtras { get; init; }

		/// <summary>The plugins never loaded into play.</summary>
		public IReadOnlyList<string> LeaveOut { get; init; } = Array.Empty<string>();

		/// <summary>The option store for headless use; unset uses the registry.</summary>
		public RegistryKey RegistryRoot { get; init; }

		/// <summary>The update machinery for headless use.</summary>
		public Func<string, string, WindowerUpdater> NewUpdater { get; init; }

		/// <summary>How long each Windower call may run.</summary>
		public TimeSpan UpdateLimit { get; init; } = WindowerLauncher.UpdateLimit;

		/// <summary>How a fetch copy runs.</summary>
		internal WindowerBackgroundUpdates Background { get; init; } = WindowerBackgroundUpdates.Shared;

		/// <summary>The launcher's cached check results.</summary>
		internal WindowerChecks Checks { get; init; }

		/// <summary>The launcher's cached plugin results.</summary>
		internal WindowerScanCache ScanCache { get; init; }

		/// <summary>The launcher's found update.</summary>
		internal WindowerUpdateAnswer KnownUpdate { get; init; }
	}
}

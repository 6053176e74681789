using Provenance.Common.Game.ThirdParty;

namespace Provenance.Common.Game.Windower
{
	/// <summary>One Windower addon listing, as the setup screen shows it.</summary>
	public sealed record WindowerPluginInfo
	{
		/// <summary>The file and its folder.</summary>
		public required AddonListing Listing { get; init; }

		/// <summary>TRUE when the launcher has the file.</summary>
		public bool Installed { get; init; }

		/// <summary>TRUE when the file is a Windower plugin.</summary>
		public bool IsWindowerPlugin { get; init; }

		/// <summary>TRUE when the manifest names the plugin.</summary>
		public bool InManifest { get; init; }

		/// <summary>The manifest's version, or nothing when it names none.</summary>
		public Version ManifestVersion { get; init; }

		/// <summary>The file's own version, or nothing when it sets none.</summary>
		public Version FileVersion { get; init; }

		/// <summary>TRUE when the manifest says the plugin must always run.</summary>
		public bool Required { get; init; }

		/// <summary>TRUE when the manifest says the plugin is hidden.</summary>
		public bool Hidden { get; init; }

		/// <summary>TRUE when the plugin ships with resource files.</summary>
		public bool HasResources { get; init; }

		/// <summary>The interface version the file declares, or nothing when it declares none.</summary>
		public uint? InterfaceVersion { get; init; }

		/// <summary>TRUE when the file is older than the manifest's version.</summary>
		public bool Outdated { get; init; }

		/// <summary>TRUE when the plugin's interface needs a newer Windower.</summary>
		public bool NeedsNewerWindower { get; init; }
	}
}

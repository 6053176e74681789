using System.Runtime.Versioning;
using Microsoft.Win32;

namespace Provenance.Common.Game.Windower;

/// <summary>
/// One registry value: its name, its kind and the data it holds.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed record WindowerRegistryValue(
	string Name,
	RegistryValueKind Kind,
	object Value);

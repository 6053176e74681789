namespace Provenance.Common.Game.Windower;

/// <summary>A key's name, the scan code it's sent with, and its internal name.</summary>
public sealed record WindowerKey(string Name, int ScanCode, string InternalName);

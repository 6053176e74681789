// Stands in for BepInEx's Chainloader: the mod loader's record of the plug-ins it loaded.
namespace BepInEx.Bootstrap;

public static class Chainloader
{
  /// <summary>
  /// The loaded plug-ins by GUID; the host adds each one it loads
  /// </summary>
  public static Dictionary<string, PluginInfo> PluginInfos { get; } = new();
}

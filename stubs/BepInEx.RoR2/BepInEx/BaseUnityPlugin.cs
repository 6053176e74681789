// Stands in for BepInEx's BaseUnityPlugin: the base class of a plug-in, with its log and settings.
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx;

/// <summary>
/// A plug-in's base: the log and settings are named after the plug-in's [BepInPlugin]. The host
/// creates the plug-in and then runs its Awake
/// </summary>
public abstract class BaseUnityPlugin
{
  protected BaseUnityPlugin()
  {
    var metadata = GetType().GetCustomAttribute<BepInPlugin>()
      ?? throw new InvalidOperationException(GetType() + " has no [BepInPlugin]");
    Logger = new ManualLogSource(metadata.Name);
    Config = new ConfigFile();
  }

  /// <summary>
  /// The plug-in's settings, kept in memory
  /// </summary>
  public ConfigFile Config { get; }

  protected ManualLogSource Logger { get; }
}

// Stands in for BepInEx's ConfigFile: a plug-in's settings, by section and key.
namespace BepInEx.Configuration;

/// <summary>
/// Settings kept in memory. Binding a section and key again gives the entry already bound, with
/// the value it has now
/// </summary>
public class ConfigFile
{
  private readonly Dictionary<(string Section, string Key), object> entries = new();

  public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
  {
    if (entries.TryGetValue((section, key), out var bound))
    {
      return (ConfigEntry<T>)bound;
    }

    var entry = new ConfigEntry<T>(defaultValue);
    entries[(section, key)] = entry;
    return entry;
  }
}

// Stands in for BepInEx's BepInPlugin: the attribute that marks a mod loader's plug-in class.
namespace BepInEx;

/// <summary>
/// Marks the class the mod loader creates, and names the plug-in
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public class BepInPlugin : Attribute
{
  public BepInPlugin(string GUID, string Name, string Version)
  {
    this.GUID = GUID;
    this.Name = Name;
    this.Version = Version;
  }

  public string GUID { get; }

  public string Name { get; }

  public string Version { get; }
}

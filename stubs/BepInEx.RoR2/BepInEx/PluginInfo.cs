// Stands in for BepInEx's PluginInfo: what the chain loader keeps of each plug-in it loaded.
namespace BepInEx;

public class PluginInfo
{
  public PluginInfo(BepInPlugin metadata)
  {
    Metadata = metadata;
  }

  public BepInPlugin Metadata { get; }
}

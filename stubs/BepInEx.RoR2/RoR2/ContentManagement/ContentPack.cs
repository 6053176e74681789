// Stands in for Risk of Rain 2's ContentPack: the items and equipment that the game or one mod adds.
namespace RoR2.ContentManagement;

public class ContentPack
{
  /// <summary>
  /// "RoR2." and a name for the game's own packs; a mod's plug-in GUID or its own name for a mod's
  /// </summary>
  public string identifier = "";

  public ItemDef[] itemDefs = [];

  public EquipmentDef[] equipmentDefs = [];
}

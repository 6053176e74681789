// Stands in for Risk of Rain 2's ItemDef: an item, as a content pack holds it.
using RoR2.ExpansionManagement;

namespace RoR2;

public class ItemDef
{
  public string descriptionToken = "";

  /// <summary>
  /// The DLC the item comes with; null for the base game's
  /// </summary>
  public ExpansionDef? requiredExpansion;
}

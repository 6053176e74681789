// Stands in for Risk of Rain 2's EquipmentDef: an equipment, as a content pack holds it.
using RoR2.ExpansionManagement;

namespace RoR2;

public class EquipmentDef
{
  public string descriptionToken = "";

  /// <summary>
  /// The DLC the equipment comes with; null for the base game's
  /// </summary>
  public ExpansionDef? requiredExpansion;
}

// Stands in for Risk of Rain 2's ExpansionDef: a DLC, named by its asset name and a text token.
namespace RoR2.ExpansionManagement;

public class ExpansionDef
{
  public string name = "";

  public string nameToken = "";
}

// Stands in for Risk of Rain 2's ReadOnlyContentPack: a read-only view of a loaded ContentPack.
namespace RoR2.ContentManagement;

/// <summary>
/// A view of a content pack; the default value views none and isn't valid
/// </summary>
public readonly struct ReadOnlyContentPack
{
  private readonly ContentPack? src;

  public ReadOnlyContentPack(ContentPack src)
  {
    this.src = src;
  }

  public bool isValid => src != null;

  public string identifier => Src.identifier;

  public IEnumerable<ItemDef> itemDefs => Src.itemDefs;

  public IEnumerable<EquipmentDef> equipmentDefs => Src.equipmentDefs;

  private ContentPack Src => src ?? throw new InvalidOperationException("The content pack isn't valid.");
}

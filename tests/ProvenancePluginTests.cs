using System.Reflection;
using BriviTo.Provenance;
using RoR2;
using RoR2.ContentManagement;

namespace Provenance.Tests;

public class ProvenancePluginTests
{
  [Fact]
  public void ModdedItemEndsWithItsOriginInItsColourTillThePluginIsSwitchedOff()
  {
    Language.currentLanguage.SetStringByToken("ITEM_SAND_DESC", "Sand in your eyes.");
    ContentManager.AddContentPack(new ContentPack
    {
      identifier = "Sandswept",
      itemDefs = [new ItemDef { descriptionToken = "ITEM_SAND_DESC" }],
    });

    // As the mod loader runs it: created, then Awake; then the game fires onLoad.
    var plugin = new ProvenancePlugin();
    typeof(ProvenancePlugin).GetMethod("Awake", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(plugin, null);
    RoR2Application.onLoad?.Invoke();

    Assert.Equal("Sand in your eyes.\n\n<color=#a6d7d6>Sandswept</color>", Language.GetString("ITEM_SAND_DESC"));
    plugin.Config.Bind("General", "Enabled", true, "").Value = false;
    Assert.Equal("Sand in your eyes.", Language.GetString("ITEM_SAND_DESC"));
  }
}

using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using RoR2;
using RoR2.ContentManagement;

// The mod loader's part: finds the [BepInPlugin] class, creates it and runs its Awake.
foreach (var type in Assembly.Load("BriviTo.Provenance").GetTypes())
{
  var metadata = type.GetCustomAttribute<BepInPlugin>();
  if (metadata == null)
  {
    continue;
  }

  Chainloader.PluginInfos[metadata.GUID] = new PluginInfo(metadata);
  var plugin = Activator.CreateInstance(type);
  type.GetMethod("Awake", BindingFlags.Instance | BindingFlags.NonPublic)?.Invoke(plugin, null);
}

// A mod's plug-in, as the loader records it: its content pack is named by its GUID.
Chainloader.PluginInfos["com.example.Fishing"] = new PluginInfo(new BepInPlugin("com.example.Fishing", "Fishing", "1.0.0"));

// The game's part: loads one pack from the mod and one of its own, then fires onLoad.
Language.currentLanguage.SetStringByToken("ITEM_FISHHOOK_DESC", "Reel in enemies within 10m.");
Language.currentLanguage.SetStringByToken("ITEM_SYRINGE_DESC", "Increases attack speed by 15%.");
ContentManager.AddContentPack(new ContentPack
{
  identifier = "com.example.Fishing",
  itemDefs = [new ItemDef { descriptionToken = "ITEM_FISHHOOK_DESC" }],
});
ContentManager.AddContentPack(new ContentPack
{
  identifier = "RoR2.BaseContent",
  itemDefs = [new ItemDef { descriptionToken = "ITEM_SYRINGE_DESC" }],
});
RoR2Application.onLoad?.Invoke();

foreach (var token in new[] { "ITEM_FISHHOOK_DESC", "ITEM_SYRINGE_DESC" })
{
  Console.WriteLine($"{token}: {Language.GetString(token)}");
}

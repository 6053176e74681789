// Stands in for Risk of Rain 2's ContentManager: the content packs the game has loaded.
namespace RoR2.ContentManagement;

public static class ContentManager
{
  private static readonly List<ReadOnlyContentPack> loaded = new();

  public static IEnumerable<ReadOnlyContentPack> allLoadedContentPacks => loaded;

  /// <summary>
  /// The host's load of a pack, done before it fires RoR2Application.onLoad
  /// </summary>
  public static void AddContentPack(ContentPack pack) => loaded.Add(new ReadOnlyContentPack(pack));
}

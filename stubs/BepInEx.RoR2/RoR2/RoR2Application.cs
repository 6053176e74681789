// Stands in for Risk of Rain 2's RoR2Application: the game's start, which fires onLoad once all content is loaded.
namespace RoR2;

public static class RoR2Application
{
  /// <summary>
  /// Fired by the host once the content packs are loaded
  /// </summary>
  public static Action? onLoad;
}

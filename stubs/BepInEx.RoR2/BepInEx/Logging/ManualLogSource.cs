// Stands in for BepInEx's ManualLogSource: a plug-in's log, written here to the console.
namespace BepInEx.Logging;

public class ManualLogSource
{
  private readonly string sourceName;

  public ManualLogSource(string sourceName)
  {
    this.sourceName = sourceName;
  }

  public void LogInfo(object data) => Console.WriteLine($"[Info   :{sourceName}] {data}");

  public void LogError(object data) => Console.Error.WriteLine($"[Error  :{sourceName}] {data}");
}

// Stands in for BepInEx's ConfigEntry<T>: one setting of a ConfigFile.
namespace BepInEx.Configuration;

public class ConfigEntry<T>
{
  internal ConfigEntry(T value)
  {
    Value = value;
  }

  public T Value { get; set; }
}

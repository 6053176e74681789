using System.Text.Json.Nodes;
using Provenance.Common.IO;

namespace Provenance.Common.Settings;

public sealed partial class SettingsService
{
    /// <summary>
    /// The file's text, read again after a short wait while another program holds it: up to <see cref="ReadTries"/>
    /// reads, <see cref="ReadRetryDelay"/> ms apart. A missing file throws <see cref="FileNotFoundException"/> at once.
    /// </summary>
    private string ReadText()
    {
        for (var tries = 1; ; tries++)
        {
            try
            {
                using var reader = new StreamReader(SharedFile.OpenRead(_path));
                return reader.ReadToEnd();
            }
            catch (IOException ex) when (ex is not FileNotFoundException && tries < ReadTries)
            {
                Thread.Sleep(ReadRetryDelay);
            }
        }
    }
}

/// <summary>What a save changed, for the log: the names of the settings, never their values.</summary>
internal static class SettingsDiff
{
    public static string Changed(JsonObject? before, JsonObject after)
    {
        if (before is null) return "all (no readable file before)";
        var names = after.Where(p => !before.TryGetPropertyValue(p.Key, out var was) || !JsonNode.DeepEquals(was, p.Value))
            .Select(p => p.Key)
            .Concat(before.Select(p => p.Key).Where(name => !after.ContainsKey(name)))
            .ToList();
        return names.Count == 0 ? "nothing" : string.Join(", ", names);
    }
}

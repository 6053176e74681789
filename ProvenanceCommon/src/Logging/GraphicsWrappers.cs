namespace Provenance.Common.Logging;

/// <summary>
/// The Direct3D and DirectDraw wrappers dropped into an install folder, which change how the viewer and the game draw:
/// worth a log line each, as they're behind many reports of a black or frozen window.
/// </summary>
public static class GraphicsWrappers
{
    /// <summary>The file names Windows would otherwise load from its own folder.</summary>
    private static readonly string[] Names = ["d3d8.dll", "d3d9.dll", "d3d11.dll", "dxgi.dll", "ddraw.dll", "dgVoodoo.conf", "dxvk.conf"];

    /// <summary>One line for each folder that holds a wrapper; a missing folder or one with none gives no line.</summary>
    public static IEnumerable<string> Lines(string? viewerFolder, string? gameFolder)
    {
        foreach (var (what, folder) in new[] { ("PlayOnline", viewerFolder), ("FINAL FANTASY XI", gameFolder) })
        {
            if (folder is null) continue;
            var found = Names.Where(n => File.Exists(Path.Combine(folder, n))).ToList();
            if (found.Count > 0) yield return $"Graphics wrapper files in the {what} folder: {string.Join(", ", found)}";
        }
    }
}

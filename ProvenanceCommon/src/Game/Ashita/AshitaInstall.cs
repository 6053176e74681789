using Provenance.Common.Game.ThirdParty;

namespace Provenance.Common.Game.Ashita;

/// <summary>
/// Finding an Ashita 4 install and the boot configuration it last started with.
/// </summary>
public static class AshitaInstall
{
    /// <summary>
    /// True when the folder, resolved through <see cref="ThirdPartyHooks.Usable"/>,
    /// holds Ashita-cli.exe or Ashita.dll.
    /// </summary>
    public static bool IsFolder(string dir) =>
        !string.IsNullOrWhiteSpace(dir)
        && ThirdPartyHooks.Usable(dir) is { } folder
        && (File.Exists(Path.Combine(folder, "Ashita-cli.exe")) || File.Exists(Path.Combine(folder, "Ashita.dll")));

    /// <summary>The first candidate folder, starting with the configured one, that holds Ashita.</summary>
    public static string? Detect(string? configured) => ThirdPartyHooks.Candidates(configured, @"C:\Ashita", ProgramFilesNames)
        .Select(dir => ThirdPartyHooks.Usable(dir))
        .FirstOrDefault(dir => dir is not null && IsFolder(dir));

    /// <summary>
    /// The boot configuration Provenance last started the game through in this install, read off its
    /// newest launch copy; null when there's none, or its configuration is gone.
    /// </summary>
    public static string? LastUsedBootConfig(string? ashitaDir)
    {
        if (ashitaDir is null) return null;
        var folder = AshitaBootFiles.Folder(ashitaDir);
        try
        {
            if (!Directory.Exists(folder)) return null;
            // "provenance.main.ini" was written for "main.ini"; "provenance.ini" for no configuration.
            var newest = new DirectoryInfo(folder).EnumerateFiles("*.ini")
                .Where(f => AshitaBootFiles.IsLaunchCopy(f.Name))
                .MaxBy(f => f.LastWriteTimeUtc);
            if (newest is null || newest.Name.Equals(AshitaBootFiles.LaunchCopyName(null), StringComparison.OrdinalIgnoreCase))
                return null;
            var prefix = Path.GetFileNameWithoutExtension(AshitaBootFiles.LaunchCopyName(null)) + ".";
            var source = newest.Name[prefix.Length..];
            return AshitaBootFiles.List(ashitaDir).FirstOrDefault(n => n.Equals(source, StringComparison.OrdinalIgnoreCase));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Serilog.Log.Warning(ex, "Could not tell which Ashita boot configuration was used last");
            return null;
        }
    }

    // Folder names Ashita is looked for under.
    internal static readonly string[] ProgramFilesNames = ["Ashita", "Ashita4", "Ashita 4"];
}

using System.IO;
using System.Collections.Generic;
using System.Linq;
using Provenance.Common.Game.ThirdParty;

namespace Provenance.Common.Game.Windower;

/// <summary>
/// Finding a Windower 4 install and reading its profiles.
/// </summary>
public static class WindowerInstall
{
    public const string BrowseTitle = "Choose your Windower 4 folder";
    public const string NotFoundText = "Couldn't find Windower 4 in that folder.";
    public const string LinkedText = "Provenance can't use a Windower folder that's reached through a link. Choose the real folder the link points to in Settings, under Windower/Ashita.";

    /// <summary>
    /// True when the folder, resolved through <see cref="ThirdPartyHooks.Usable"/>,
    /// holds Windower.exe or Hook.dll.
    /// </summary>
    public static bool IsFolder(string dir) =>
        !string.IsNullOrWhiteSpace(dir)
        && ThirdPartyHooks.Usable(dir) is { } folder
        && (File.Exists(Path.Combine(folder, "Windower.exe")) || File.Exists(Path.Combine(folder, "Hook.dll")));

    /// <summary>True when both Windower.exe and Hook.dll are here.</summary>
    public static bool IsSetUp(string dir) =>
        !string.IsNullOrWhiteSpace(dir)
        && ThirdPartyHooks.Usable(dir) is { } folder
        && File.Exists(Path.Combine(folder, "Windower.exe"))
        && File.Exists(Path.Combine(folder, "Hook.dll"));

    /// <summary>The first candidate folder, starting with the configured one, that holds Windower.</summary>
    public static string? Detect(string? configured) => ThirdPartyHooks.Candidates(configured, @"C:\Windower", ProgramFilesNames)
        .Select(dir => ThirdPartyHooks.Usable(dir))
        .FirstOrDefault(IsFolder);

    /// <summary>The profile names in the folder's settings, or none when they can't be read.</summary>
    public static IReadOnlyList<string> Profiles(string? windowerDir)
    {
        // A null folder gives an empty list without touching the disk.
        if (windowerDir is null) return Array.Empty<string>();
        try
        {
            // The folder is passed as given, not resolved through ThirdPartyHooks.Usable.
            WindowerSettingsFile file = WindowerSettingsFile.Load(windowerDir);
            // A file that reports a LoadError gives an empty list rather than whatever names it
            // holds.
            return file.LoadError is null ? file.Profiles.Select(p => p.Name).ToList() : new List<string>();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A dialog's population shouldn't throw because someone else holds the settings open - the user
            // can still type a name.
            Serilog.Log.Warning(ex, "Could not read Windower profiles");
            // Only IO and access errors are absorbed; any other exception still reaches the
            // caller.
            return [];
        }
    }

    // The unnamed profile's name printed as nothing, which reads as a gap in the list.
    public static string DisplayName(string name, IReadOnlyCollection<string> all) =>
        name.Length > 0 ? name : all.Any(n => n.Equals("Default", StringComparison.OrdinalIgnoreCase)) ? "Default (no name)" : "Default";

    // Folder names Windower is looked for under.
    internal static readonly string[] ProgramFilesNames = ["Windower", "Windower4", "Windower 4"];
}

using System;
using System.Collections.Generic;
using Provenance.Common.Game.ThirdParty;
using Provenance.Common.Install;
using Provenance.Common.PolFormat;

namespace Provenance.Common.Logging;

/// <summary>
/// The launcher's first log line. Placed here so the wording is testable without spinning up a
/// window. It answers the questions that get asked first: what is this running on, which hook mode
/// is in use, and which client format the launcher will talk.
/// </summary>
public static class StartupLine
{
    public static string For(string version, Version windows, ThirdPartyHook platform, PolRegion? region)
    {
        // Any hook value other than Ashita or Windower reads "neither".
        string loader = platform switch
        {
            ThirdPartyHook.Ashita => "Ashita",
            ThirdPartyHook.Windower => "Windower",
            _ => "neither",
        };
        // A null or unlisted region adds nothing, so the line then ends at the loader name.
        string client = region switch
        {
            PolRegion.Europe => ", European client",
            PolRegion.Japan => ", Japanese client",
            PolRegion.UnitedStates => ", North American client",
            _ => "",
        };
        // Only Major.Minor.Build is shown; the Revision of the Windows version is dropped.
        return $"Provenance {version} starting on Windows {windows.Major}.{windows.Minor}.{windows.Build}, using {loader}{client}";
    }

    /// <summary>
    /// The lines that follow the startup line: how the settings are asking it to behave, then the
    /// graphics wrapper lines for the viewer's and the game's install folders. Without a region
    /// there is no install folder to look in.
    /// </summary>
    public static IReadOnlyList<string> Details(Settings.LauncherSettings settings, PolRegion? region)
    {
        // Without a region both folders are null and are passed on as null.
        string? Folder(GameProduct product) =>
            region is { } known ? PolPaths.TryGetInstallFolder(known, product) : null;

        // The settings summary always comes first, then the wrapper lines, viewer folder before
        // game folder.
        return
        [
            SettingsSummary.Line(settings),
            .. GraphicsWrappers.Lines(
                Folder(GameProduct.Viewer),
                Folder(GameProduct.Game)),
        ];
    }
}

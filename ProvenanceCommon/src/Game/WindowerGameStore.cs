using Provenance.Common.Game.Windower;

namespace Provenance.Common.Game;

/// <summary>
/// Windower-only FFXI options, stored in the game's own Windower profile instead
/// of the Windows registry.
///
/// At launch the Windower profile decides the client size, window style, gamma
/// and sound settings; the position of the window or which monitor it's on isn't
/// in the profile, so the registry copy still decides those. Reading the
/// combination this way is how the game sees it too.
/// </summary>
public sealed class WindowerGameStore : IGameSettingsStore
{
    /// <param name="windowerDir">The Windower folder Windower was started from; what Windower/Ashita has.</param>
    /// <param name="profileName">
    /// The profile shown on Windower/Ashita. Empty is Windower's own unnamed one.
    /// </param>
    public WindowerGameStore(string windowerDir, string profileName, RegistryGameStore registry, string? display = null)
    {
        this.windowerDir = windowerDir;
        this.profileName = profileName;
        this.registry = registry;
        this.display = display;
    }

    private readonly string windowerDir, profileName;
    private readonly RegistryGameStore registry;
    private readonly string? display;

    // The settings.xml, which profile and which client window they're looked up in.

    public string Key => $"windower|{Path.GetFullPath(windowerDir)}|{profileName}|{registry.Key}";
    public ThirdParty.ThirdPartyHook? Platform => ThirdParty.ThirdPartyHook.Windower;
    public string ProfileName => profileName;
    public string ProfileDisplay => display ?? (profileName.Length > 0 ? profileName : "Default");

    /// <summary>
    /// Windower was started in one pass and uses whatever size it was started with;
    /// there's no second setting to check.
    /// </summary>
    public bool SameShapeRenderSizes => true;

    public bool ReadOnly => false;

    /// <summary>
    /// A named profile must exist in the file. An empty name falls back to the unnamed profile, or
    /// to a new default one added to the file when it has none, so a save lands in it.
    /// </summary>
    private WindowerProfile Profile(WindowerSettingsFile file) =>
        file.Find(profileName) ?? (profileName.Length == 0 ? file.GetOrAddUnnamed() : null) ??
        throw Shown.Mark(new InvalidOperationException(
            $"The Windower profile {profileName} isn't in Windower's settings any more. Choose another one under Windower/Ashita."));

    /// <summary>
    /// The combination as Windower/Ashita has it right now: the registry's
    /// settings with the Windower profile's own values over them.
    /// </summary>
    public FfxiSettings Load()
    {
        // Both link checks run before anything is read, so a linked folder or settings file fails
        // before the registry is touched.
        if (Security.FolderPins.Linked(windowerDir))
            throw Shown.Mark(new IOException("Provenance can't use a Windower folder that's reached through a link. " +
                                             "Choose the real folder the link points to in Settings, under Windower/Ashita."));
        if (Security.LinkCheck.IsRedirect(WindowerSettingsFile.PathIn(windowerDir)))
            throw Shown.Mark(new IOException("Windower's settings.xml is a link to somewhere else, so Provenance won't change it."));
        // The registry is read first because it supplies the window position and monitor, which
        // the profile lacks.
        var windows = registry.Load();
        var file = WindowerSettingsFile.Load(windowerDir);
        if (file.LoadError != null)
            throw Shown.Mark(new InvalidDataException("Windower's settings.xml couldn't be read, so these settings can't be " +
                                                      "changed until it's fixed or a new one is started under Windower/Ashita."));
        return Read(Profile(file), windows);
    }

    /// <summary>The profile's own values per field, over the FFXI ones.</summary>
    public static FfxiSettings Read(WindowerProfile p, FfxiSettings windows)
    {
        // Works on a clone, so the caller's registry copy is left unchanged.
        var s = windows.Clone();
        foreach (var v in WindowerGameRegistry.Values(p, p.Width, p.Height))
        {
            // Only int fields are set, and a value that isn't an int is written as 0.
            if (FfxiValues.Find(v.Name) is IntValue { Set: var set }) set(s, v.Value is int i ? i : 0);
        }
        // Always a copy padded to at least six entries, so writing index 4 can't go out of range
        // or change the registry copy's array. Length 3 gets three zeros appended.
        s.PadMode = s.PadMode.Length >= 6 ? (int[])s.PadMode.Clone() :
                    [..s.PadMode, ..new int[6 - s.PadMode.Length]];
        // Index 4 is the same slot that Write reads for PadBackground.
        s.PadMode[4] = p.AlwaysEnableGamepad ? 1 : 0;
        return s;
    }

    public GameSaveResult Save(FfxiSettings settings, FfxiSettings original)
    {
        var changed = GameFields.Changed(settings, original);
        var own = changed.Where(GameFields.Windower.Contains).ToList();
        // SuperSampling is BgWidth / Width, so a new resolution changes the ratio. With BgWidth
        // 2560, Width 1280 gives 2.0; moving to 1920 without rewriting would leave 2.0 stale.
        if (own.Contains("Resolution") && !own.Contains("RenderSize"))
            own.Add("RenderSize");
        if (own.Count > 0)
            WindowerSettingsFile.Update(windowerDir, f => Write(Profile(f), settings, own));

        // Window position and monitor, which have no certain equivalent in a
        // Windower profile; those still go to the registry.
        var rest = changed.Where(f => !GameFields.Windower.Contains(f)).ToList();
        int regChanges = 0;
        if (rest.Count > 0)
        {
            var windows = registry.LoadWindows();
            regChanges = registry.Save(GameFields.With(windows, settings, rest), windows).Changed;
        }

        // The count includes a RenderSize added only because the resolution changed.
        return new GameSaveResult(own.Count + regChanges, own.Count + regChanges > 0);
    }

    /// <summary>Writes the changed values into the profile's own, in its terms.</summary>
    public static void Write(WindowerProfile p, FfxiSettings s, IEnumerable<string> fields)
    {
        foreach (var f in fields)
        {
            switch (f)
            {
                case "Resolution":
                    (p.Width, p.Height) = (s.Width, s.Height);
                    break;
                // Any WindowMode other than 0 or 1 becomes borderless.
                case "WindowMode": p.WindowMode = s.WindowMode switch
                {
                    0 => WindowerWindowMode.Fullscreen,
                    1 => WindowerWindowMode.Window,
                    _ => WindowerWindowMode.BorderlessWindow,
                }; break;
                case "UiSize": p.UIScale = (float)FfxiSettings.MenuScale(s.Height, s.UiWidth, s.UiHeight); break;
                // Gamma is kept to one decimal, so 1.26 is stored as 1.3.
                case "Brightness": p.Gamma = MathF.Round(s.Brightness, 1); break;
                // A zero width gives 1 instead of dividing by zero.
                case "RenderSize": p.SuperSampling = s.Width > 0 ? (float)s.BgWidth / s.Width : 1f; break;
                // A negative mip level is stored as 0.
                case "DistantTextures": p.MipMapLevel = Math.Max(0, s.DrawDistanceMip); break;
                case "EnhancedShading": p.BumpMapping = s.EnhancedShading == 1; break;
                case "Sound": p.Sound = s.Sound == 1; break;
                case "BackgroundSound": p.AlwaysPlaySound = s.BackgroundSound == 1; break;
                case "HardwareMouse": p.HardwareMouse = s.HardwareMouse == 1; break;
                // The length check keeps a short PadMode from throwing.
                case "PadBackground": p.AlwaysEnableGamepad = s.PadMode.Length > 4 && s.PadMode[4] == 1; break;
            }
        }
    }
}

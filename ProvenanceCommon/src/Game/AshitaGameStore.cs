using Provenance.Common.Game.Ashita;

namespace Provenance.Common.Game;

/// <summary>
/// FFXI options kept in an Ashita boot configuration's <c>[ffxi.registry]</c> section, which
/// Ashita hands to the game instead of the registry's.
///
/// An entry left unset (-1) takes the registry's value, and the settings Ashita doesn't carry
/// still go to the registry, so the combination is read the way the game sees it.
/// </summary>
public sealed class AshitaGameStore : IGameSettingsStore
{
    /// <param name="ashitaDir">The Ashita folder; what Windower/Ashita has.</param>
    /// <param name="bootName">The boot configuration's file name in <c>config\boot</c>.</param>
    public AshitaGameStore(string ashitaDir, string bootName, RegistryGameStore registry, string? display = null)
    {
        this.ashitaDir = ashitaDir;
        this.bootName = bootName;
        this.registry = registry;
        this.display = display;
    }

    private readonly string ashitaDir, bootName;
    private readonly RegistryGameStore registry;
    private readonly string? display;

    public string Key => $"ashita|{Path.GetFullPath(ashitaDir)}|{bootName}|{registry.Key}";
    public ThirdParty.ThirdPartyHook? Platform => ThirdParty.ThirdPartyHook.Ashita;
    public string ProfileName => bootName;
    public string ProfileDisplay => display ?? bootName;

    /// <summary>The 3D size is its own entry in the section, as in the registry.</summary>
    public bool SameShapeRenderSizes => false;

    /// <summary>Ashita's own examples are never changed; a copy of one is.</summary>
    public bool ReadOnly => AshitaBootFiles.IsShippedExample(bootName);

    private string BootPath => Path.Combine(AshitaBootFiles.Folder(ashitaDir), bootName);

    /// <summary>The boot configuration, or an error meant to be shown when it's gone.</summary>
    private AshitaBootConfig Config()
    {
        if (!File.Exists(BootPath))
            throw Shown.Mark(new FileNotFoundException(
                $"The Ashita boot configuration {bootName} isn't in Ashita's config\\boot folder any more. Choose another one under Windower/Ashita.", BootPath));
        return AshitaBootConfig.Load(BootPath);
    }

    /// <summary>The registry's settings with the boot configuration's own entries over them.</summary>
    public FfxiSettings Load()
    {
        // The registry comes first: the entries the configuration leaves unset are its values.
        var windows = registry.Load();
        return Config().ReadGame(windows);
    }

    public GameSaveResult Save(FfxiSettings settings, FfxiSettings original)
    {
        var changed = GameFields.Changed(settings, original);
        var own = changed.Where(GameFields.Ashita.Contains).ToList();
        if (own.Count > 0)
        {
            // Read again, so only the changed settings replace what the file holds now.
            var config = Config();
            config.WriteGame(GameFields.With(config.ReadGame(registry.LoadWindows()!), settings, own));
            config.Save(BootPath);
        }

        // The aspect correction and the legacy settings aren't Ashita's; those go to the registry.
        var rest = changed.Where(f => !GameFields.Ashita.Contains(f)).ToList();
        int regChanges = 0;
        if (rest.Count > 0)
        {
            var windows = registry.LoadWindows();
            regChanges = registry.Save(GameFields.With(windows!, settings, rest), windows!).Changed;
        }

        return new GameSaveResult(own.Count + regChanges, own.Count + regChanges > 0);
    }
}

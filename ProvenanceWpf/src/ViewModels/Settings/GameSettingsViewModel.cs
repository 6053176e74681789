using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Serilog;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Provenance.Common;
using Provenance.Common.Game;
using Provenance.Common.Game.ThirdParty;
using Provenance.Common.Hook;
using Provenance.Common.Install;
using Provenance.Common.Patcher;
using Provenance.Common.PolFormat;
using Provenance.Wpf.Services;
using Provenance.Wpf.ViewModels.Shared;

namespace Provenance.Wpf.ViewModels.Settings;

/// <summary>
/// The game's own settings - the same ones the FINAL FANTASY XI Config Tool offers: the window,
/// the brightness, the level of detail, the sound, the screenshot folder and the gamepad. They
/// are read from and saved to the current settings store, which is either the game's own or a
/// third-party loader profile's.
/// </summary>
public partial class GameSettingsViewModel : ObservableObject
{
    public string[] WindowModes { get; } = ["Full screen", "Windowed", "Borderless window"];
    public const string RenderSizeText = "This is the resolution the game draws its 3D graphics at, before scaling them to the game resolution.";
    public string[] Quality3 { get; } = ["Standard", "Medium", "High quality"];
    public string[] Quality2 { get; } = ["Standard", "High quality"];
    public string[] VegetationLevels { get; } = ["Off", "Normal", "Smooth"];

    /// <summary>Every display mode of at least 800x600, <c>width x height</c>.</summary>
    public System.Collections.ObjectModel.ObservableCollection<string> Resolutions { get; } = [];

    /// <summary>The resolutions the 3D scene can be drawn at.</summary>
    public System.Collections.ObjectModel.ObservableCollection<string> RenderSizes { get; } = [];

    [ObservableProperty] private string _resolution = "";

    /// <summary>The resolution the scene is drawn at, one of <see cref="RenderSizes"/>.</summary>
    [ObservableProperty] private string _renderSize = "";

    [ObservableProperty] private double _uiScaleMax = 1;

    [ObservableProperty]
    private double _uiScale = 1;
    [ObservableProperty] private int _windowModeIndex;

    [ObservableProperty]
    private double _brightness;
    [ObservableProperty] private bool _openingMovie;

    [ObservableProperty] private int _textures;
    [ObservableProperty] private int _maps2D;
    [ObservableProperty] private int _fonts;
    [ObservableProperty] private int _vegetation;
    [ObservableProperty] private bool _drawDistance;
    [ObservableProperty] private bool _enhancedShading;
    [ObservableProperty] private bool _sound;
    [ObservableProperty] private double _soundEffects;
    [ObservableProperty] private bool _backgroundSound;

    [ObservableProperty]
    private string _screenshotFolder = "";

    [ObservableProperty] private bool _fullResScreenshots;

    /// <summary>Turning this off also turns off the simple character select and the graphics fix.</summary>
    [ObservableProperty] private bool _legacySettings;

    public OpenFolder OpenScreenshotFolder { get; }

    public StatusLine Status { get; } = new StatusLine();

    /// <summary>Where the game keeps its screenshots when no folder is set.</summary>
    private static string DefaultScreenshotFolder =>
        Path.Combine(AppPaths.Documents, "My Games", "FINAL FANTASY XI");

    /// <summary>Why the settings can't be changed here. Empty when they can.</summary>
    public string ReadOnlyNote =>
        _store.ReadOnly ? HookFailures.AshitaExampleFile(ProfileShown) : "";
    [ObservableProperty] private bool _hardwareMouse;
    [ObservableProperty] private bool _simpleCharSelect;
    [ObservableProperty] private bool _graphicsFix;

    /// <summary>The menu scale, snapped to a step the game can use.</summary>
    public string UiScaleText => FfxiSettings.SnapMenuScale(UiScale).ToString("0.0#") + "x";

    /// <summary>The resolution the menus are actually drawn at once they've been scaled to fit.</summary>
    public string UiSizeText
    {
        get
        {
            // An unreadable resolution falls back to 800 x 600.
            var (width, height) = Parse(Resolution, 800, 600);
            return _uiWidth > 0 && _uiHeight > 0
                ? $"The menus are drawn at {Fmt(_uiWidth, _uiHeight)}, then scaled to fit."
                : $"The menus are drawn at the full game resolution, {Fmt(width, height)}.";
        }
    }

    [ObservableProperty] private bool _padEnabled;
    [ObservableProperty] private bool _padForceFeedback;
    [ObservableProperty] private bool _padSlider;
    [ObservableProperty] private bool _padHat;
    [ObservableProperty] private bool _padBackground;
    [ObservableProperty] private bool _padXInput;

    public GameSettingsViewModel(IDialogs dialogs, PolRegion? region,
        IGameSettingsStore? store = null, Func<bool>? gameRunning = null)
    {
        _gameRunning = gameRunning ?? PolUpdates.GameRunning;
        _dialogs = dialogs;
        _region = region;
        _store = store ?? new RegistryGameStore(region);
        OpenScreenshotFolder = new OpenFolder(() =>
            ScreenshotFolder.Trim() is { Length: > 0 } folder ? folder : DefaultScreenshotFolder);
        foreach (var mode in DisplayModes())
            Resolutions.Add(mode);
        Load();
    }

    private bool _applying;
    private bool _forTest;
    private bool _loaded;

    private readonly IDialogs _dialogs;
    private readonly PolRegion? _region;
    private readonly Func<bool> _gameRunning;
    private IGameSettingsStore _store;
    private FfxiSettings _original = FfxiSettings.Defaults();
    private FfxiSettings _shown = FfxiSettings.Defaults();
    private int _uiWidth;
    private int _uiHeight;

    /// <summary>True once the settings have been read.</summary>
    public bool Available => _forTest || _loaded;

    /// <summary>Where the settings are kept, as shown to the player.</summary>
    public string ProfileShown => _store.ProfileDisplay ?? "";

    /// <summary>Which third-party loader they belong to, or none when it's the game's own.</summary>
    public ThirdPartyHook? Platform => _store.Platform;

    /// <summary>The Settings view model that hosts this one.</summary>
    public SettingsViewModel? Settings { get; internal set; }

    /// <summary>True when these are a profile's settings rather than FINAL FANTASY XI's own.</summary>
    public bool HasProfile => _store.Key?.StartsWith(RegistryGameStore.MainKey) != true;

    /// <summary>What kind of profile the form is editing, empty for FINAL FANTASY XI's own settings.</summary>
    public string ProfileKind =>
        _store.Platform switch
        {
            ThirdPartyHook.Ashita => "Ashita boot configuration",
            ThirdPartyHook.Windower => "Windower profile",
            _ => "",
        };

    /// <summary>The form's heading for a profile, empty for the game's own settings.</summary>
    public string ProfileHeading =>
        HasProfile ? $"Game settings for the {ProfileKind}" : "";

    /// <summary>The introduction at the top of the form, shorter for a profile.</summary>
    public string IntroText =>
        HasProfile
            ? "Only the settings you change are saved."
            : "These are the same settings as in the FINAL FANTASY XI Config Tool. Only the settings you change are saved, and Windower or Ashita can override some of them while you play.";

    /// <summary>Points the form at another profile's settings, or back at FINAL FANTASY XI's own.</summary>
    public void UseStore(IGameSettingsStore store)
    {
        _store = store;
        StoreChanged();
        Load();
    }

    /// <summary>Points the form at another profile's settings without reading them back.</summary>
    public void Retarget(IGameSettingsStore store)
    {
        // The loaded values and the form stay as they were for the previous store.
        _store = store;
        StoreChanged();
    }

    private void StoreChanged()
    {
        OnPropertyChanged(nameof(Store));
        OnPropertyChanged(nameof(HasProfile));
        OnPropertyChanged(nameof(ProfileKind));
        OnPropertyChanged(nameof(ProfileShown));
        OnPropertyChanged(nameof(Platform));
        OnPropertyChanged(nameof(ProfileHeading));
        OnPropertyChanged(nameof(IntroText));
        // Editable and ReadOnlyNote both depend on the store, so they're raised too.
        OnPropertyChanged(nameof(Editable));
        OnPropertyChanged(nameof(ReadOnlyNote));
    }

    /// <summary>The holder being edited, so a profile's selection can read the result back.</summary>
    public IGameSettingsStore Store => _store;

    /// <summary>True when the settings were read and the store can be written.</summary>
    public bool Editable => Available && !_store.ReadOnly;

    /// <summary>
    /// A positive value gets a plus sign, so 0.5 shows as "+0.5" and zero shows as "0.0".
    /// </summary>
    public string BrightnessText => Brightness.ToString("+0.0;-0.0;0.0");

    /// <summary>
    /// Works out the menu resolution from the scale. While the game resolution and the scale
    /// are still what was saved, the saved menu resolution is kept.
    /// </summary>
    private void UiFromScale()
    {
        var (width, height) = Parse(Resolution, 800, 600);
        var scale = FfxiSettings.SnapMenuScale(UiScale);
        // The saved menu resolution is kept only while the game resolution and the snapped scale
        // both match what was loaded. Any difference recomputes it from the scale.
        var unset = _original is { Width: var ow, Height: var oh }
            && (width != ow || height != oh || scale != FfxiSettings.MenuScale(oh, _original.UiWidth, _original.UiHeight));
        (_uiWidth, _uiHeight) = unset ? FfxiSettings.MenuResolution(width, height, scale) : (_original.UiWidth, _original.UiHeight);
        OnPropertyChanged(nameof(UiScaleText));
        OnPropertyChanged(nameof(UiSizeText));
    }

    private void Load()
    {
        FfxiSettings? current = null;
        string? warning = null;
        try { current = _store.Load(); }
        catch (Exception ex)
        {
            if (!ErrorText.Ours(ex))
                Log.Warning(ex, "Could not load the game settings");
            warning = ErrorText.Of(ex, "Provenance couldn't read the game settings.");
        }
        // A failed read leaves the form on defaults with _loaded false, and Save refuses to write
        // them.
        _loaded = current is not null;
        _original = current ?? FfxiSettings.Defaults();
        ShowOriginal();
        OnPropertyChanged(nameof(Available));
        OnPropertyChanged(nameof(Editable));
        // A read warning takes the place of the usual status line.
        Status.Show(warning ?? (HasProfile
            ? $"These are the current game settings for this {ProfileKind}."
            : "These are your current game settings."));
    }

    /// <summary>Puts a known settings file on screen now and treats the form as loaded - no registry to read.</summary>
    internal void ShowForTest(FfxiSettings settings)
    {
        _forTest = true;
        _original = settings.Clone();
        ShowOriginal();
        OnPropertyChanged(nameof(Available));
        OnPropertyChanged(nameof(Editable));
        Status.Show("These are your current game settings.");
    }

    /// <summary>Whether anything on the form differs from what's saved.</summary>
    public bool HasUnsavedChanges =>
        Editable && GameFields.Changed(Collect(), _shown).Count > 0;

    private void ShowOriginal()
    {
        Apply(_original);
        // The baseline is taken from the form after Apply, not from _original, so clamping,
        // rounding and the window-mode mapping never count as unsaved changes on their own.
        _shown = Collect();
    }

    private void Apply(FfxiSettings s)
    {
        // While this flag is set, the change handlers don't recompute the menu size or clear the
        // legacy-dependent options, so loaded values show exactly as stored.
        _applying = true;
        try
        {
            // Stored 0 is full screen and 3 is borderless. Every other value shows as windowed,
            // and Collect writes it back as 1.
            WindowModeIndex = s.WindowMode switch { 0 => 0, 3 => 2, _ => 1 };
            var size = Fmt(s.Width, s.Height);
            // A saved size that isn't one of the listed display modes is added so the form can
            // still show it.
            if (!Resolutions.Contains(size))
                Resolutions.Insert(0, size);
            Resolution = size;
            // This runs after Resolution is set so the saved 3D size wins over whatever
            // OnResolutionChanged kept. It also covers the case where Resolution didn't change and
            // the handler never fired.
            RebuildRenderSizes(Fmt(s.BgWidth, s.BgHeight));
            (_uiWidth, _uiHeight) = (s.UiWidth, s.UiHeight);
            // The maximum is set before the scale so the clamp below uses the new game
            // resolution's limit.
            UiScaleMax = FfxiSettings.MaxMenuScale(s.Width, s.Height);
            // The scale is kept between 1 and the maximum, even if the saved menu size implies
            // more.
            UiScale = Math.Clamp(FfxiSettings.MenuScale(s.Height, s.UiWidth, s.UiHeight), 1, UiScaleMax);
            OnPropertyChanged(nameof(UiScaleText));
            OnPropertyChanged(nameof(UiSizeText));
            Brightness = Math.Round(s.Brightness, 1);
            OpeningMovie = s.OpeningMovie == 1;
            Textures = Math.Clamp(s.Textures, 0, 2);
            Maps2D = Math.Clamp(s.Maps2D, 0, 1);
            Fonts = Math.Clamp(s.Fonts, 0, 2);
            Vegetation = Math.Clamp(s.Vegetation, 0, 2);
            // Draw distance is on only when the mip value is 0. Collect keeps the saved nonzero
            // value when it's off, or uses 1.
            DrawDistance = s.DrawDistanceMip == 0;
            EnhancedShading = s.EnhancedShading == 1;
            Sound = s.Sound == 1;
            // The sound effects value is held between 12 and 20.
            SoundEffects = Math.Clamp(s.SoundEffects, 12, 20);
            BackgroundSound = s.BackgroundSound == 1;
            ScreenshotFolder = s.ScreenshotFolder;
            FullResScreenshots = s.FullResScreenshots == 1;
            LegacySettings = s.LegacySettings == 1;
            HardwareMouse = s.HardwareMouse == 1;
            SimpleCharSelect = s.SimpleCharSelect == 1;
            GraphicsFix = s.GraphicsFix == 1;
            // The pad flags are read from indices 0 to 5, so PadMode must hold at least six
            // entries.
            PadEnabled = s.PadMode[0] == 1;
            PadForceFeedback = s.PadMode[1] == 1;
            PadSlider = s.PadMode[2] == 1;
            PadHat = s.PadMode[3] == 1;
            PadBackground = s.PadMode[4] == 1;
            PadXInput = s.PadMode[5] == 1;
        }
        finally { _applying = false; }
    }

    private FfxiSettings Collect()
    {
        // Starting from a clone of the loaded settings keeps every field the form doesn't show at
        // its saved value.
        var s = _original.Clone();
        s.WindowMode = WindowModeIndex switch { 0 => 0, 2 => 3, _ => 1 };
        (s.Width, s.Height) = Parse(Resolution, _original.Width, _original.Height);
        (s.BgWidth, s.BgHeight) = Parse(RenderSize, _original.BgWidth, _original.BgHeight);
        (s.UiWidth, s.UiHeight) = (_uiWidth, _uiHeight);
        // Choosing a new 3D size for the game's own settings clears the keep-aspect flag.
        s.KeepAspect = !HasProfile && Parse(RenderSize, 0, 0) != (_original.BgWidth, _original.BgHeight)
            ? 0
            : _original.KeepAspect;
        // Rounding to one decimal matches Apply, so float noise isn't seen as a change.
        s.Brightness = (float)Math.Round(Brightness, 1);
        s.OpeningMovie = B(OpeningMovie);
        s.Textures = Textures;
        s.Maps2D = Maps2D;
        s.Fonts = Fonts;
        s.Vegetation = Vegetation;
        s.DrawDistanceMip = DrawDistance ? 0 : Math.Max(1, _original.DrawDistanceMip);
        s.EnhancedShading = B(EnhancedShading);
        s.Sound = B(Sound);
        s.SoundEffects = (int)Math.Round(SoundEffects);
        s.BackgroundSound = B(BackgroundSound);
        s.ScreenshotFolder = ScreenshotFolder.Trim();
        s.FullResScreenshots = B(FullResScreenshots);
        s.LegacySettings = B(LegacySettings);
        s.HardwareMouse = B(HardwareMouse);
        s.SimpleCharSelect = B(SimpleCharSelect);
        s.GraphicsFix = B(GraphicsFix);
        s.PadMode = PadModeShown();
        return s;
    }

    private int[] PadModeShown() =>
    [
        B(PadEnabled), B(PadForceFeedback), B(PadSlider),
        B(PadHat), B(PadBackground), B(PadXInput),
    ];

    [RelayCommand]
    private void Save()
    {
        // A form filled by ShowForTest never writes.
        if (_forTest)
            return;
        // With no install and no profile there is nowhere to save, and this message comes before
        // the not-installed one.
        if (!HasProfile && _region is null)
        {
            Status.Show("Provenance couldn't find a PlayOnline install, so there's nowhere to save these settings.");
            return;
        }
        if (!_loaded)
        {
            Status.Show("FINAL FANTASY XI isn't installed on this PC, so there are no settings to save.");
            return;
        }
        if (_store.ReadOnly)
        {
            Status.Fail(ReadOnlyNote);
            return;
        }
        try
        {
            // The settings as loaded are passed along with the form's values. The result reports
            // whether anything was written and how many values changed.
            var result = _store.Save(Collect(), _original);
            // This stays true only when the read-back succeeded. The catch sets it false so its
            // own message isn't replaced.
            var fellBack = true;
            try
            {
                // Reloading makes the next save and the unsaved-changes check compare against what
                // the store now holds.
                _original = _store.Load();
                ShowOriginal();
            }
            catch (Exception ex)
            {
                // The save went through; only reading it back failed.
                fellBack = false;
                Log.Warning(ex, "Could not read the FINAL FANTASY XI settings back after saving");
                Status.Show("Your changes are saved. Close Settings and open it again to see them.");
            }
            if (fellBack)
            {
                // Whether the game is running only changes the wording of the message.
                var running = _gameRunning();
                Status.Show(!result.Wrote
                    ? "You haven't changed anything, so there's nothing to save."
                    : $"Your changes are saved.{(running ? " If the game is running, it'll use them the next time it starts." : "")}");
            }
            Log.Information("Saved {Count} FINAL FANTASY XI settings values ({Store})", result.Changed, _store.Key);
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException)
        {
            Log.Error(ex, "FINAL FANTASY XI settings save refused");
            Status.Fail("Your changes couldn't be saved because Windows didn't let Provenance change the FINAL FANTASY XI settings.");
        }
        catch (Exception ex)
        {
            Log.Error(ex, "FINAL FANTASY XI settings save failed");
            Status.Fail(ErrorText.Of(ex, "Provenance couldn't write the FINAL FANTASY XI settings, so your changes weren't saved."));
        }
    }

    [RelayCommand]
    private void Revert()
    {
        ShowOriginal();
        Status.Show("Your unsaved changes have been undone.");
    }

    [RelayCommand]
    private void BrowseScreenshots()
    {
        var folder = _dialogs.PickFolder("Choose a folder for the game's screenshots and settings");
        if (folder is not null)
            ScreenshotFolder = folder;
    }

    [RelayCommand]
    private void OpenPadConfig()
    {
        // Japan uses Tools, Europe uses ToolsEU, and every other region uses ToolsUS.
        var tool = _region is { } region ? PolPaths.TryGetInstallFolder(region, GameProduct.Game) : null;
        var exe = tool is null ? null
            : Path.Combine(tool, _region switch { PolRegion.Japan => "Tools", PolRegion.Europe => "ToolsEU", _ => "ToolsUS" },
                "FFXiPadConfig.exe");
        if (exe is null || !File.Exists(exe))
        {
            Status.Fail("Provenance couldn't find the FINAL FANTASY XI gamepad tool in the game's folder.");
            return;
        }
        try
        {
            // The tool is started from its own folder.
            Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(exe) ?? "" });
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Could not open the gamepad tool");
            Status.Fail("Windows couldn't open the FINAL FANTASY XI gamepad tool.");
            return;
        }
        Status.Show("The gamepad tool is open. When you've finished with it, close these settings and open them again to see its changes.");
    }

    private void RebuildRenderSizes(string keep)
    {
        var (width, height) = Parse(Resolution, 800, 600);
        RenderSizes.Clear();
        if (_store.SameShapeRenderSizes)
        {
            // The candidates are the window size, its double, and every listed mode with the same
            // shape. For 1920 x 1080 that gives 3840 x 2160 plus modes such as 1280 x 720. Long
            // products keep the cross-multiplication from overflowing.
            var sizes = new List<string> { Fmt(width, height), Fmt(width * 2, height * 2) };
            // Every listed mode with the same shape as the game window.
            foreach (var mode in Resolutions)
            {
                var (w, h) = Parse(mode, 0, 0);
                if ((long)w * height == (long)h * width)
                    sizes.Add(mode);
            }
            // Distinct drops repeats, such as the window size also being a listed mode. Fits drops
            // anything over 4096, such as the double of 2560 x 1440.
            foreach (var size in sizes.Distinct().Where(Fits))
                RenderSizes.Add(size);
        }
        else
        {
            foreach (var side in Provenance.Common.Game.RenderSizes.Squares)
                RenderSizes.Add(Fmt(side, side));
        }
        // Without a size to keep, the scene is drawn at the game resolution.
        var fallback = string.IsNullOrEmpty(keep) ? Fmt(width, height) : keep;
        var (w2, h2) = Parse(fallback, width, height);
        // A kept size whose shape is too far from the window's is swapped for the listed size with
        // the nearest width. For a 1920 x 1080 window, 1366 x 768 is off by 720 and stays, while
        // 1280 x 1024 is off by 583680 and is replaced.
        if (_store.SameShapeRenderSizes
            && Math.Abs((long)w2 * height - (long)h2 * width) > Math.Max(width, height))
        {
            // A size whose shape is far from the window's gives way to the listed size with
            // the nearest width.
            fallback = RenderSizes
                .OrderBy(r => Math.Abs(Parse(r, 0, 0).w - w2)).FirstOrDefault() ?? fallback;
        }
        // The chosen size is inserted at the top if it isn't listed, so the selection always
        // matches an entry.
        RenderSize = PickOrAdd(fallback);
    }

    /// <summary>Whether a size is at most 4096 on both sides.</summary>
    private static bool Fits(string size)
    {
        var (w, h) = Parse(size, 0, 0);
        return w <= 4096 && h <= 4096;
    }
    private string PickOrAdd(string v)
    {
        if (!RenderSizes.Contains(v))
            RenderSizes.Insert(0, v);
        return v;
    }

    /// <summary>
    /// This format is the one Parse reads back.
    /// </summary>
    private static string Fmt(int w, int h) => $"{w} x {h}";
    private static int B(bool v) => v ? 1 : 0;

    private static (int w, int h) Parse(string? s, int dw, int dh)
    {
        // Parse expects "w x h". Anything that isn't exactly two integers around one 'x',
        // including an empty string, gets the defaults.
        var p = s?.Split('x', StringSplitOptions.TrimEntries) ?? [];
        return p.Length == 2 && int.TryParse(p[0], out var w) && int.TryParse(p[1], out var h) ? (w, h) : (dw, dh);
    }

    private static IEnumerable<string> DisplayModes()
    {
        var modes = new HashSet<(int w, int h)>();
        foreach (var m in Display.Modes())
            if (m.w >= 800 && m.h >= 600 && m.w <= 3840)
                modes.Add(m);
        return modes.OrderByDescending(m => (long)m.w * m.h).Select(m => Fmt(m.w, m.h));
    }

    partial void OnResolutionChanged(string value)
    {
        // The current 3D size is kept when it still fits the new resolution's shape.
        RebuildRenderSizes(RenderSize);
        var (width, height) = Parse(value, 800, 600);
        UiScaleMax = FfxiSettings.MaxMenuScale(width, height);
        // Lowering the scale here re-enters OnUiScaleChanged, which recomputes the menu size
        // outside Apply.
        if (UiScale > UiScaleMax)
            UiScale = UiScaleMax;
        if (!_applying)
            UiFromScale();
    }

    partial void OnUiScaleChanged(double value)
    {
        if (!_applying)
            UiFromScale();
    }

    partial void OnBrightnessChanged(double value) => OnPropertyChanged(nameof(BrightnessText));

    partial void OnScreenshotFolderChanged(string value) => OpenScreenshotFolder.Refresh();

    partial void OnLegacySettingsChanged(bool value)
    {
        // Turning legacy settings off clears both dependents, but turning it on leaves them alone.
        if (value || _applying)
            return;
        SimpleCharSelect = false;
        GraphicsFix = false;
    }
}

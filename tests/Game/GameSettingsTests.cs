using System.Text;
using Provenance.Common.Game;
using Provenance.Common.Game.Ashita;
using Provenance.Common.Game.Windower;

namespace Provenance.Tests.Game;

public class GameSettingsTests
{
    private static FfxiSettings Windows()
    {
        var s = FfxiSettings.Defaults();
        s.ScreenshotFolder = @"C:\Shots";
        s.KeepAspect = 1;
        s.PadMode = [1, 1, 1];
        return s;
    }

    [Fact]
    public void AWindowerProfilesOwnValuesStandOverTheRegistrysAndAreWrittenBackInItsTerms()
    {
        var profile = new WindowerProfile
        {
            Width = 1920, Height = 1080, UIScale = 1.5f, SuperSampling = 2f, WindowMode = WindowerWindowMode.Window,
            Gamma = 1.3f, Sound = false, AlwaysEnableGamepad = false,
        };
        var windows = Windows();

        var read = WindowerGameStore.Read(profile, windows);

        Assert.Equal((1920, 1080, 3840, 2160, 1280, 720), (read.Width, read.Height, read.BgWidth, read.BgHeight, read.UiWidth, read.UiHeight));
        Assert.Equal((1, 1.3f, 0), (read.WindowMode, read.Brightness, read.Sound));
        Assert.Equal([1, 1, 1, 0, 0, 0], read.PadMode);
        Assert.Equal((@"C:\Shots", 1), (read.ScreenshotFolder, read.KeepAspect));
        Assert.Equal([1, 1, 1], windows.PadMode);

        var edited = read.Clone();
        (edited.Width, edited.Height, edited.WindowMode, edited.Brightness) = (2560, 1440, 0, 1.44f);
        var changed = GameFields.Changed(edited, read);
        Assert.Equal([GameFields.Resolution, GameFields.WindowMode, GameFields.Brightness], changed);
        WindowerGameStore.Write(profile, edited, [.. changed, GameFields.RenderSize]);

        Assert.Equal((2560, 1440, WindowerWindowMode.Fullscreen, 1.4f, 1.5f),
            (profile.Width, profile.Height, profile.WindowMode, profile.Gamma, profile.SuperSampling));
    }

    [Fact]
    public void AnAshitaBootConfigurationsEntriesStandOverTheRegistrysUnlessUnset()
    {
        var ini = AshitaIniFile.Parse(Encoding.Latin1.GetBytes(
            "[ffxi.registry]\r\n0001 = 1280\r\n0002 = 0x2D0\r\n0011 = 7\r\n0042 = -1\r\n0034 = -1\r\npadmode000 = 0,1\r\n"), 1252);
        var config = new AshitaBootConfig(ini);

        var read = config.ReadGame(Windows());

        Assert.Equal((1280, 720, 2), (read.Width, read.Height, read.Vegetation));
        Assert.Equal((@"C:\Shots", Windows().WindowMode), (read.ScreenshotFolder, read.WindowMode));
        Assert.Equal([0, 1, 1, 0, 0, 0], read.PadMode);

        read.Height = 720;
        read.Sound = 0;
        config.WriteGame(read);

        Assert.Equal(("0x2D0", "0", @"C:\Shots"), (ini.Get("ffxi.registry", "0002"), ini.Get("ffxi.registry", "0007"), ini.Get("ffxi.registry", "0042")));
        Assert.Null(ini.Get("ffxi.registry", "0044"));
        Assert.Equal("-1", ini.Get("ffxi.registry", "padguid000"));
    }
}

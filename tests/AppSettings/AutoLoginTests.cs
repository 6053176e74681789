extern alias app;

using System.Text.Json;
using Provenance.Common.Game.ThirdParty;
using Provenance.Common.Hook;
using Provenance.Common.Login;
using Provenance.Common.Settings;
using AutoLoginSettings = app::Provenance.Wpf.ViewModels.Settings.AutoLoginSettings;

namespace Provenance.Tests.AppSettings;

public class AutoLoginTests : HookFolderTests
{
    [Fact]
    public void APickIsSavedForItsAccountAndForcesTheLicence()
    {
        var settings = new SettingsService(Path.Combine(Dir, "settings.json"));
        var known = new Account { DisplayName = "Main", Characters = [new("Aldo", "Asura"), new("Bea")] };
        var fresh = new Account { DisplayName = "Alt" };
        settings.Current.Profiles.AddRange([known, fresh]);
        settings.Save(settings.Current);

        var page = new AutoLoginSettings(settings);
        var (main, alt) = (page.Rows[0], page.Rows[1]);
        Assert.Equal(["Don't log in to a character", "Aldo (Asura)", "Bea"], main.Choices);
        Assert.Equal(17, alt.Choices.Count);
        Assert.Equal("Slot 3", alt.Choices[3]);
        Assert.False(page.LicenceForced);

        main.Index = 1;
        alt.Index = 3;

        var saved = new SettingsService(Path.Combine(Dir, "settings.json")).Current.Profiles;
        Assert.Equal(("Aldo", "Asura"), (saved[0].AutoLoginCharacter, saved[0].AutoLoginWorld));
        Assert.Null(saved[1].AutoLoginCharacter);
        Assert.Equal(3, saved[1].AutoLoginSlot);
        Assert.True(page.LicenceForced && page.AcceptLicence);
        Assert.Equal(3, new AutoLoginSettings(new SettingsService(Path.Combine(Dir, "settings.json"))).Rows[1].Index);
    }

    [Fact]
    public void TurningLoggingBackInOffForgetsTheAccountsRestart()
    {
        var settings = new SettingsService(Path.Combine(Dir, "settings.json"));
        var account = new Account { DisplayName = "Main", RestartOnDrop = true };
        settings.Current.Profiles.Add(account);
        settings.Save(settings.Current);
        var record = Path.Combine(Dir, "pol_hook.4242.restart");
        File.WriteAllText(record, JsonSerializer.Serialize(new RestartRecord(account.Id, ThirdPartyHook.Windower, "", 4242, 1, 0)));

        var page = new AutoLoginSettings(settings);
        Assert.True(page.LicenceForced);
        page.Rows[0].Restart = false;

        Assert.False(File.Exists(record));
        Assert.False(new SettingsService(Path.Combine(Dir, "settings.json")).Current.Profiles[0].RestartOnDrop);
        Assert.False(page.LicenceForced);
    }
}

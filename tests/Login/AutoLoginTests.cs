using Provenance.Common.Hook;
using Provenance.Common.Login;
using Provenance.Common.Settings;

namespace Provenance.Tests.Login;

public class AutoLoginTests : HookFolderTests
{
    [Fact]
    public void TheGamesCharacterListBecomesTheAccountsAndItsSlotPicksTheCharacter()
    {
        var settings = new SettingsService(Path.Combine(Dir, "settings.json"));
        settings.SaveChange(s => s.Profiles.Add(new Account
        {
            Id = "acc1", AutoLoginSlot = 2, Characters = [new("Lion", "Bahamut")],
        }));
        File.WriteAllText(Path.Combine(Dir, "pol_hook.40.slots"), "1\tLion\tbahamut\n2\tZeid\tAsura\n");

        Assert.True(LobbyList.Take(settings, () => [(40, "acc1"), (41, "gone")]));

        var account = settings.Current.Profiles.Single();
        Assert.Equal([new AccountCharacter("Lion", "Bahamut", 1), new AccountCharacter("Zeid", "Asura", 2)], account.Characters);
        Assert.Equal(("Zeid", "Asura", (int?)null), (account.AutoLoginCharacter, account.AutoLoginWorld, account.AutoLoginSlot));
        Assert.False(File.Exists(Path.Combine(Dir, "pol_hook.40.slots")));

        var options = AutoLogin.Apply(new SessionOptions(), account, settings.Current);
        Assert.Equal(("Zeid", "Asura", true, true), (options.Character, options.CharacterWorld, options.AcceptLicence, options.TakesOver));
    }

    [Fact]
    public void AListTheGameHasntFinishedWritingIsLeftForTheNextLook()
    {
        Assert.Null(LobbyList.Parse("1\tLion\tBahamut\n2\tZe"));
        Assert.Null(LobbyList.Parse("1\tLion\tBahamut\n1\tZeid\tAsura\n"));
        Assert.Null(LobbyList.Parse("17\tLion\tBahamut\n"));
        Assert.Equal([new AccountCharacter("Lion", "Ragnarok", 3)], LobbyList.Parse("3\tLion\tragnarok\r\n"));

        var settings = new SettingsService(Path.Combine(Dir, "settings.json"));
        settings.SaveChange(s => s.Profiles.Add(new Account { Id = "acc1" }));
        var slots = Path.Combine(Dir, "pol_hook.40.slots");
        File.WriteAllText(slots, "1\tLion\tBahamut\n2\tZe");
        Assert.False(LobbyList.Take(settings, () => [(40, "acc1")]));
        Assert.True(File.Exists(slots));
    }

    [Fact]
    public void ANamedCharacterWinsOverTheSavedOneAndItsSlot()
    {
        var account = new Account { AutoLoginCharacter = "Lion", AutoLoginWorld = "Bahamut", AutoLoginSlot = 4 };
        var settings = new LauncherSettings();

        var named = AutoLogin.Apply(new SessionOptions(CharacterOverride: "Zeid", WorldOverride: "Asura"), account, settings);
        var saved = AutoLogin.Apply(new SessionOptions(CharacterOverride: "no way!"), account, settings);
        var slotOnly = AutoLogin.Apply(new SessionOptions(), new Account { AutoLoginSlot = 4 }, settings);

        Assert.Equal(("Zeid", "Asura", (int?)null), (named.Character, named.CharacterWorld, named.CharacterSlot));
        Assert.Equal(("Lion", "Bahamut"), (saved.Character, saved.CharacterWorld));
        Assert.Equal((null, 4, true), (slotOnly.Character, slotOnly.CharacterSlot, slotOnly.AcceptLicence));
        Assert.False(AutoLogin.Apply(new SessionOptions(), new Account(), settings).TakesOver);
    }
}

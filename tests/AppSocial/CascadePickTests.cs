extern alias app;
using app::Provenance.Wpf.ViewModels.Social;
using Provenance.Common.Social;

namespace Provenance.Tests.AppSocial;

/// <summary>The profile editor's location and interest pickers, as EditProfileViewModel fills and saves them.</summary>
public class CascadePickTests
{
    private static readonly MyProfileChoice[] Areas =
    [
        new(101, ["Europe", "France", "Paris"]),
        new(102, ["Europe", "France", "Lyon"]),
        new(201, ["Asia", "Japan", "Tokyo"]),
    ];

    [Fact]
    public void ALoadedCodeIsShownAndKeptUntilThePickerIsTouched()
    {
        var pick = new CascadePick(Areas, levels: 3, "Not set");
        var changes = 0;
        pick.Changed += () => changes++;

        pick.Set(102);
        Assert.Equal(["Not set", "Europe", "Asia"], pick.Tops);
        Assert.Equal(("Europe", "France", 102L), (pick.Top, pick.Mid, pick.Leaf?.Code));
        Assert.Equal(0, changes);

        pick.Top = "Not set";
        Assert.Equal(0, pick.Code);
        Assert.True(changes > 0);

        // A code the table doesn't know shows as not set, and is still what a save sends back.
        pick.Set(999);
        Assert.False(pick.IsSet);
        Assert.Equal(999, pick.Code);
    }

    [Fact]
    public void AMiddleWithOneEntryPicksItAndAHalfPickSavesNothing()
    {
        var pick = new CascadePick(Areas, levels: 3, "Not set");
        pick.Set(0);

        pick.Top = "Asia";
        Assert.Null(pick.Code);
        pick.Mid = "Japan";
        Assert.Equal(201, pick.Code);

        pick.Top = "Europe";
        pick.Mid = "France";
        Assert.Null(pick.Code);
        Assert.Equal(["Paris", "Lyon"], pick.Leaves.Select(l => l.Text));
    }
}

namespace Provenance.Wpf.ViewModels.Main;

using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using Provenance.Common.Game.Ashita;
using Provenance.Common.Game.ThirdParty;
using Provenance.Common.Game.Windower;
using Provenance.Common.Login;
using Provenance.Common.Settings;
using Provenance.Wpf.ViewModels.Shared;

/// <summary>
/// What the main window shows of the third-party platform its account plays on, and the
/// boot configuration or profile to pick for it. A live session shows the platform it
/// started with rather than the one now chosen.
/// </summary>
public sealed class PlayPlatform : ObservableObject
{
    private readonly PolSession _pol;
    private readonly ISettingsService _settings;

    public PlayPlatform(PolSession pol, ISettingsService settings)
    {
        this._pol = pol;
        this._settings = settings;
    }

    /// <summary>
    /// While a session is live (Pid set), the platform it started with is shown. Changing the
    /// setting mid-session doesn't change the subtitle or the choices.
    /// </summary>
    private ThirdPartyHook Platform => this._pol.Pid is not null ? this._pol.SessionPlatform : this._pol.Platform;

    /// <summary>
    /// The platform's name, under PLAY FFXI; null when there isn't one.
    /// </summary>
    public string? Subtitle => Platform switch
    {
        ThirdPartyHook.Ashita => "ASHITA LOADED",
        ThirdPartyHook.Windower => "WINDOWER LOADED",
        _ => null,
    };

    /// <summary>
    /// Subtitle, HasChoices and ChoicesTitle are computed rather than stored. Call this whenever
    /// the platform or the session changes, or the view keeps the old values.
    /// </summary>
    internal void Changed()
    {
        this.OnPropertyChanged(nameof(this.Subtitle));
        this.OnPropertyChanged(nameof(this.HasChoices));
        this.OnPropertyChanged(nameof(this.ChoicesTitle));
    }

    /// <summary>
    /// Whether the platform has a boot or profile to choose between.
    /// </summary>
    public bool HasChoices => Platform is ThirdPartyHook.Ashita or ThirdPartyHook.Windower;

    /// <summary>
    /// The menu's heading: what is being chosen between.
    /// </summary>
    public string ChoicesTitle => Platform is ThirdPartyHook.Ashita ? "Boot configuration" : "Windower profile";

    /// <summary>
    /// The menu's line for a platform with nothing to choose between.
    /// </summary>
    public string NoChoicesText => Platform is ThirdPartyHook.Ashita ? "No boot configurations found" : "No Windower profiles found";

    /// <summary>
    /// What it can play on: its boot files, or its Windower profiles.
    /// </summary>
    public IReadOnlyList<Choice> Choices()
    {
        PlayTarget target = PlayTarget.For(this._settings.Current, null, this.Platform);
        if (target.Platform == ThirdPartyHook.Ashita)
        {
            // For Ashita, the current pick is matched by file, and the display uses the boot
            // file's name.
            return AshitaBootFiles.Names(target.Dir).Select(n => new Choice(n.Item1, n.Item2, target.Is(n.Item1))).ToList();
        }

        if (target.Platform == ThirdPartyHook.Windower)
        {
            IReadOnlyList<string> names = WindowerInstall.Profiles(target.Dir);
            // For Windower, the pick is resolved against the profiles actually found. DisplayName
            // is given the whole list, not just the one name.
            string picked = target.Picked(names);
            return names.Select(n => new Choice(n, WindowerInstall.DisplayName(n, names), n == picked)).ToList();
        }

        // Platforms without choices give an empty list, which ChoicesMenu shows as its "none"
        // line.
        return [];
    }

    /// <summary>
    /// The chooser as the play button's menu: the heading, the picks, and one line to say
    /// there are none.
    /// </summary>
    public IReadOnlyList<MenuAction> ChoicesMenu()
    {
        // The heading and separator always come first. An empty list therefore gives three
        // entries: heading, separator, and the no-choices line.
        List<MenuAction> menu = [new(this.ChoicesTitle, false), MenuAction.Separator];
        IReadOnlyList<Choice> choices = this.Choices();
        if (choices.Count == 0)
        {
            menu.Add(new MenuAction(this.NoChoicesText, false));
        }

        foreach (Choice choice in choices)
        {
            // The foreach variable is fresh on each pass, so each entry's action picks its own
            // name.
            menu.Add(new MenuAction(choice.Display, true, () => this.Pick(choice.Name)) { Checked = choice.Current });
        }

        return menu;
    }

    public void Pick(string name)
    {
        // The platform is read once, before saving. During a live session the pick is saved for
        // the session's platform, not the one now chosen.
        ThirdPartyHook platform = this.Platform;
        if (platform is not ThirdPartyHook.Ashita and not ThirdPartyHook.Windower)
        {
            return;
        }

        this._settings.SaveChange(s =>
        {
            if (platform == ThirdPartyHook.Ashita)
            {
                s.AshitaBootConfig = name;
            }
            else
            {
                s.WindowerProfile = name;
            }
        });
    }

    public sealed record Choice(string Name, string Display, bool Current);
}

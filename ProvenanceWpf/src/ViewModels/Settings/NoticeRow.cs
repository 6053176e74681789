using CommunityToolkit.Mvvm.ComponentModel;
using Provenance.Common.Settings;

namespace Provenance.Wpf.ViewModels.Settings;

/// <summary>One notice's two switches, on the General settings page: the balloon, and (on
/// the notices that have one) the taskbar flash. Treatments of the same notice, not
/// different notices: the flash switch says nothing about the balloon's.</summary>
public sealed partial class NoticeRow : ObservableObject
{
    private readonly ISettingsService _settings;
    private readonly NoticeKind _kind;

    /// <summary>A notice's two switches: the balloon, and (on the notices that have one) its taskbar flash.</summary>
    internal NoticeRow(ISettingsService settings, NoticeKind kind, string label, string help)
    {
        _settings = settings;
        _kind = kind;
        Label = label;
        Help = help;
        // The fields are set directly, not through the properties, so building the row saves
        // nothing.
        _shows = NoticeRules.Shows(settings.Current, kind);
        _flashes = NoticeRules.Flashes(settings.Current, kind);
    }

    /// <summary>The notice, as the rows read it.</summary>
    public string Label { get; }
    public string Help { get; }

    /// <summary>One notice has no flash; its row shows no second switch.</summary>
    public bool HasFlash => _kind != NoticeKind.FriendOnline;

    /// <summary>Each switch's accessible name.</summary>
    public string ShowsName => Label + ", show a notice";
    public string FlashesName => Label + ", flash the taskbar";

    /// <summary>The balloon, on or off.</summary>
    [ObservableProperty]
    private bool _shows;
    /// <summary>
    /// Each change is saved at once. The row reads the settings only when it is built, so later
    /// changes made elsewhere don't show here.
    /// </summary>
    partial void OnShowsChanged(bool value) =>
        _settings.SaveChange(s => NoticeRules.SetShows(s, _kind, value));

    /// <summary>The taskbar flag, on or off.</summary>
    [ObservableProperty]
    private bool _flashes;
    partial void OnFlashesChanged(bool value) =>
        _settings.SaveChange(s => NoticeRules.SetFlashes(s, _kind, value));
}

using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;


namespace Provenance.Wpf.ViewModels.Social;



/* One tab of the profile window: a character in a slot, or a negative slot
   for the handle card. */
public sealed partial class ProfileTab : ObservableObject {
    public ProfileTab( int slot, string characterKey, string label ) {
        Slot = slot;
        CharacterKey = characterKey;
        _label = label;
    }


    public int    Slot { get; }
    public string CharacterKey { get; }
    /// <summary>
    /// Any negative slot marks the handle tab; zero is a character slot.
    /// </summary>
    public bool   IsHandle => Slot < 0;

    public ImageSource? Picture { get; init; }

    [ ObservableProperty ]
    [ NotifyPropertyChangedFor( nameof( Clickable ) ) ]
    bool isSelected;

    /* The tab's caption. */
    [ ObservableProperty ] string _label;

    /* A tab whose read failed stays clickable even while selected. */
    [ ObservableProperty ]
    [ NotifyPropertyChangedFor( nameof( Clickable ) ) ]
    bool failed;

    /// <summary>
    /// E.g. selected and failed gives true, selected alone gives false, and an unselected tab is
    /// always clickable.
    /// </summary>
    public bool Clickable => !IsSelected || Failed;
}

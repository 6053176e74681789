using System.Collections.ObjectModel;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using Provenance.Common.Social;


namespace Provenance.Wpf.ViewModels.Social;



/* One card of the profile window: a character's card, or the account
   handle card when there is no character. */
public sealed partial class ProfileCard : ObservableObject {
    public ProfileCard( MyProfileCharacter? character ) {
        Character = character;
    }


    /* The character this card shows; null marks the account handle card. */
    public MyProfileCharacter? Character { get; }
    public bool IsHandle => Character == null;


    /* Whether the last read of this profile failed. */
    public bool ReadFailed { get; set; }


    /// <summary>
    /// Title and subtitle both re-raise Summary, since Summary is built from them.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor( nameof( Summary ) )] string title = "";
    [ObservableProperty] [NotifyPropertyChangedFor( nameof( Summary ) )] string subtitle = "";
    [ObservableProperty] ImageSource? picture;
    [ObservableProperty] bool isSelected;
    [ObservableProperty] bool hasChanges;

    public ObservableCollection<FriendProfileViewModel.RowItem> Rows { get; } = new();


    /// <summary>
    /// E.g. "Mage" and "Level 30" give "Mage, Level 30"; an empty subtitle gives just "Mage", with
    /// no trailing comma.
    /// </summary>
    public string Summary => Subtitle.Length > 0 ? Title + ", " + Subtitle : Title;
}

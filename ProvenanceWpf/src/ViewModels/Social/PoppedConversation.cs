using CommunityToolkit.Mvvm.ComponentModel;


namespace Provenance.Wpf.ViewModels.Social;



/* A conversation lifted out of the list into its own window, for as long as
   that window is open. It carries its own message pager beside the list's,
   so each can be at a different friend at once. */
public sealed class PoppedConversation : ObservableObject {
    FriendItem _friend;


    internal PoppedConversation( SocialViewModel social, FriendItem friend ) {
        _friend = friend;
        // The pager reads Friend through this lambda on each call, so it follows Update without
        // being rebuilt.
        Messages = new SocialMessages( social, () => Friend );
    }


    /* The message pager that follows this window's friend. */
    public SocialMessages Messages { get; }

    public FriendItem     Friend   => _friend;
    public string         Title    => "MESSAGES - " + _friend.Name;


    /* Point the window at another friend. The title is only re-announced
       when the name actually changes. */
    internal void Update( FriendItem friend ) {
        if ( ReferenceEquals( friend, _friend ) )
            return;

        // Compared before _friend is replaced; afterwards both names would be the same.
        bool same = friend.Name == _friend.Name;

        _friend = friend;
        OnPropertyChanged( nameof( Friend ) );
        if ( !same )
            OnPropertyChanged( nameof( Title ) );

        // Called last, so the pager's Friend getter already returns the new friend.
        Messages.SelectionChanged( friend );
    }
}

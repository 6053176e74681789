/*
 * Lists pending friend requests; a clicked answer button passes its friend and its choice, read
 * from its data context and tag, to the social view-model.
 */
using Provenance.Wpf.ViewModels.Social;
using System.Windows;
using System.Windows.Controls;

namespace Provenance.Wpf.Views.Social;

/// <summary>Pending friend requests, each with buttons to answer it.</summary>
public partial class RequestsList : UserControl
{
    public RequestsList()
    {
        InitializeComponent();
    }

    private void OnAnswer(object sender, RoutedEventArgs e)
    {
        // Clicks without all three of these do nothing.
        if (DataContext is SocialViewModel vm && sender is Button { DataContext: FriendItem friend, Tag: RequestChoice choice })
        {
            vm.AnswerWith(friend, choice);
        }
    }
}

using Provenance.Wpf.ViewModels.Social;
using System.Windows;
using System.Windows.Input;

namespace Provenance.Wpf.Views.Social;

/// <summary>
/// Your own profile picture: your avatar, with a click that changes it.
/// <see cref="Diameter"/> sets its size.
/// </summary>
public partial class MyProfilePicture
{
    public MyProfilePicture() => InitializeComponent();

    /// <summary>The picture's size.</summary>
    public static readonly DependencyProperty DiameterProperty =
        DependencyProperty.Register(nameof(Diameter), typeof(double), typeof(MyProfilePicture),
            new PropertyMetadata(36d));

    public double Diameter
    {
        get => (double)GetValue(DiameterProperty);
        set => SetValue(DiameterProperty, value);
    }

    private void OnClick(object sender, MouseButtonEventArgs e)
    {
        // Clicks before the social model is the data context do nothing.
        if (DataContext is not SocialViewModel social) return;

        ((ICommand)social.ChangeProfilePictureCommand).Execute(null);
    }
}

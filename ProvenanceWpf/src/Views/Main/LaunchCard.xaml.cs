using System.Windows.Controls;

namespace Provenance.Wpf.Views.Main;

/// <summary>
/// The Launch card.
/// </summary>
public partial class LaunchCard : UserControl
{
    /// <summary>
    /// Layout and bindings come from the XAML; there is no code-behind logic.
    /// </summary>
    public LaunchCard()
    {
        this.InitializeComponent();
    }
}

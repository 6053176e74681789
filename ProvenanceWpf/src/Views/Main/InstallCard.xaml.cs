using System.Windows.Controls;

namespace Provenance.Wpf.Views.Main;

/// <summary>
/// The Game Install card.
/// </summary>
public partial class InstallCard : UserControl
{
    /// <summary>
    /// Layout and bindings come from the XAML; there is no code-behind logic.
    /// </summary>
    public InstallCard()
    {
        this.InitializeComponent();
    }
}

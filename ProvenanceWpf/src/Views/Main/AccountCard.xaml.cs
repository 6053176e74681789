using System.Windows.Controls;

namespace Provenance.Wpf.Views.Main;

/// <summary>
/// The Account card.
/// </summary>
public partial class AccountCard : UserControl
{
    /// <summary>
    /// Layout and bindings come from the XAML; there is no code-behind logic.
    /// </summary>
    public AccountCard()
    {
        this.InitializeComponent();
    }
}

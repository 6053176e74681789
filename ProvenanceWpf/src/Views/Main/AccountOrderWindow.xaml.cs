using System.Windows;
using System.Windows.Controls;
using Provenance.Wpf.Controls;

namespace Provenance.Wpf.Views.Main;

/// <summary>
/// Set Default Accounts: the order in which the accounts are logged in.
/// </summary>
public partial class AccountOrderWindow : AppWindow
{
    /// <summary>
    /// Layout and bindings come from the XAML alone.
    /// </summary>
    public AccountOrderWindow()
    {
        this.InitializeComponent();
    }

    /// <summary>
    /// Closes this dialog only; AccountsWindow opens it modally over itself.
    /// </summary>
    private void OnClose(object sender, RoutedEventArgs e)
        => this.Close();
}

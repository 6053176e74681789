/*
 * Code-behind for the accounts window: the order button opens AccountOrderWindow over this window,
 * built from the current accounts view model, and the close button closes the window.
 */
using System.Windows;
using System.Windows.Controls;
using Provenance.Wpf.Controls;
using Provenance.Wpf.ViewModels.Main;

namespace Provenance.Wpf.Views.Main;

/// <summary>
/// Accounts: manage all accounts, and open the account order dialog.
/// </summary>
public partial class AccountsWindow : AppWindow
{
    public AccountsWindow()
    {
        this.InitializeComponent();
    }

    private void OnOrder(object sender, RoutedEventArgs e)
    {
        // If the data context is not an AccountsViewModel, there is no view model to wrap, so the
        // click does nothing.
        if (this.DataContext is not AccountsViewModel viewModel)
            return;

        new AccountOrderWindow
        {
            DataContext = new AccountOrderViewModel(viewModel),
        }.ShowDialogOver(this);
    }

    private void OnClose(object sender, RoutedEventArgs e)
        => this.Close();
}

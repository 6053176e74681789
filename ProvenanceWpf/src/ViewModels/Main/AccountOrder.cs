using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Provenance.Common.Settings;
using Provenance.Wpf.ViewModels;

namespace Provenance.Wpf.ViewModels.Main;

/// <summary>
/// One account as the reorder dialog lists it, with the arrows it can take.
/// </summary>
public sealed partial class AccountOrderItem(Account account, string name, ImageSource? picture) : ObservableObject
{
    /// <summary>The account the row is about.</summary>
    public Account Account { get; } = account;

    /// <summary>The name the dialog shows, taken again on each refresh.</summary>
    [ObservableProperty]
    private string _name = name;

    /// <summary>The picture the account row shows.</summary>
    public ImageSource? Picture { get; } = picture;

    /// <summary>False for the first account, which has nowhere higher.</summary>
    [ObservableProperty]
    private bool _canMoveUp;

    /// <summary>False for the last account, which has nowhere lower.</summary>
    [ObservableProperty]
    private bool _canMoveDown;
}

/// <summary>The order the dialog lists the accounts in and the arrows each of them carries.</summary>
/// <remarks>
/// The moves run on the account list's own Move, so the order is kept the same way the accounts list
/// keeps it.<para>
/// Only the window thread writes the list it is bound to.</para>
/// </remarks>
public sealed partial class AccountOrderViewModel : ObservableObject
{
    private readonly AccountsViewModel _accounts;

    /// <summary>The dialog's order taken from the list at the moment the dialog opens.</summary>
    public AccountOrderViewModel(AccountsViewModel accounts)
    {
        _accounts = accounts;
        // The rows are copied once when the dialog opens. Accounts added to the list later don't
        // show here.
        Items = new ObservableCollection<AccountOrderItem>(
            accounts.Rows.Select(r => new AccountOrderItem(r.Account, r.Name, r.Picture)));
        Refresh();
    }

    /// <summary>The accounts in the dialog's order.</summary>
    public ObservableCollection<AccountOrderItem> Items { get; }

    /// <summary>Moves an account up one place.</summary>
    [RelayCommand]
    private void MoveUp(AccountOrderItem? item) => Move(item, -1);

    /// <summary>Moves an account down one place.</summary>
    [RelayCommand]
    private void MoveDown(AccountOrderItem? item) => Move(item, 1);

    private void Move(AccountOrderItem? item, int by)
    {
        if (item is null)
        {
            return;
        }
        int index = Items.IndexOf(item);
        // The account list moves first, and this list only follows when that move succeeds. A row
        // that isn't here, or a move the list turns down, leaves both orders as they were.
        if (index < 0 || !_accounts.Move(item.Account, by))
        {
            return;
        }
        // Both lists are kept in the same order, so a move the account list accepted puts index +
        // by inside this list too.
        Items.Move(index, index + by);
        // Every row's arrows are worked out again because the ends can change. Moving the last
        // account up makes the one it passed the new last, with no down arrow.
        Refresh();
    }

    private void Refresh()
    {
        // The name is taken again too, else an account renamed elsewhere would show its old one here.
        for (int i = 0; i < Items.Count; i++)
        {
            // With a single account, both arrows are off.
            Items[i].CanMoveUp = i > 0;
            Items[i].CanMoveDown = i < Items.Count - 1;
            Items[i].Name = _accounts.NameOf(Items[i].Account);
        }
    }
}

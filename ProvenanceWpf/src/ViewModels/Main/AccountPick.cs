using CommunityToolkit.Mvvm.ComponentModel;
using Provenance.Common.Settings;

namespace Provenance.Wpf.ViewModels.Main;

/// <summary>
/// One account that could be switched to, as the switcher lists it: its account and the name it shows.
/// </summary>
public sealed partial class AccountPick(Account account, string name) : ObservableObject
{
    /// <summary>The account the row is about.</summary>
    public Account Account { get; } = account;

    /// <summary>
    /// The name the row shows.
    /// </summary>
    [ObservableProperty]
    private string _name = name;
}

using Provenance.Common.Settings;

namespace Provenance.Wpf.ViewModels.Main;

/// <summary>
/// One account as the accounts list shows it.
/// </summary>
/// <param name="Account">The account the row is about.</param>
/// <param name="Name">The name the row shows.</param>
/// <param name="Picture">The picture the account row shows.</param>
public sealed record AccountRow(
    Account Account,
    string Name,
    System.Windows.Media.ImageSource? Picture);

/*
 * Async check of typed account details that can be cancelled.
 */
using Provenance.Common.Login;

namespace Provenance.Wpf.ViewModels.Main;

public delegate Task<AccountCheckAnswer> AccountChecker(AccountDialogResult typed, CancellationToken ct);

/*
 * Immutable record bundling an AccountDialogResult with a FormProblem, so both travel together as
 * one value.
 */
using Provenance.Common.Login;

namespace Provenance.Wpf.ViewModels.Dialogs
{
    public sealed record AccountFormOutcome(AccountDialogResult Result, FormProblem Problem);
}

/*
 * Immutable record pairing an Id string with a Label string; two instances are equal when both
 * strings match.
 */
namespace Provenance.Wpf.ViewModels.Dialogs
{
    public sealed record AccountChoice(string Id, string Label);
}

/*
 * Names the four answers to a request: Accept, Decline, Ignore and Delete.
 */
namespace Provenance.Wpf.ViewModels.Social;

public enum RequestChoice
{
    Accept,
    Decline,
    Ignore,
    Delete,
}

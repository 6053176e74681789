/*
 * Names four icon states: Idle, Selected, Transition and Active.
 */
namespace Provenance.Wpf.Services;

public enum IconState
{
    Idle,
    Selected,
    Transition,
    Active,
}

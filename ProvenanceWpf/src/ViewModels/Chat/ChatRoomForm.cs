namespace Provenance.Wpf.ViewModels.Chat;

/// <summary>
/// The create-room dialog's state.
/// </summary>
public sealed record ChatRoomForm(
    int Zone,
    string Name,
    int Occupancy,
    string Password,
    int Members,
    int Purpose,
    int Language);

namespace Provenance.Common.Settings;

/// <summary>One of an account's characters, as the lobby lists it.</summary>
/// <param name="World">The character's world, where it's known.</param>
/// <param name="Slot">Its place on the character select, where it's known.</param>
public sealed record AccountCharacter(string Name, string? World = null, int? Slot = null);

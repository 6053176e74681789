namespace Provenance.Common.Game.Windower;

/// <summary>
/// An extra console key, as the binary reads them: Key is what's written in
/// auto_translate_key2. Display is the "Key combination" string the same version
/// of Windower/Ashita shows for it.
/// </summary>
public sealed record ConsoleKeyChoice(WindowerKey Key, string Display)
{
    /// <summary>
    /// When a choice is shown as text, it appears as the key combination string Windower/Ashita
    /// displays.
    /// </summary>
    public override string ToString() => Display;
}

using System;
using System.Windows.Media;

namespace Provenance.Wpf.ViewModels.Chat;
/// <summary>
/// One message, as the window shows it: the parsed line plus the things the parsing left out — the time, the chat colour, and the decoded
/// picture.
/// </summary>
public sealed record ChatLineItem(long Seq, string Text, string Style, DateTimeOffset When) {
    /// <summary>
    /// 24-hour clock in the offset When carries, e.g. 21:05, with no date.
    /// </summary>
    public string TimeText => When.ToString("HH:mm");
    public Brush? Colour { get; init; }
    public uint? Argb { get; init; }
    public ImageSource? Emote { get; init; }

    /// <summary>
    /// Lets the window show or hide the colour mark without testing Colour for null itself.
    /// </summary>
    public bool HasColour => Colour is not null;
    public bool HasEmote => Emote is not null;
}
/// One colour, or one small image.
public sealed record ChatColourItem(int Pick, Brush Swatch) {
    public string Name => Provenance.Common.Social.ChatLook.ColourName(Pick);
}
public sealed record ChatEmoteItem(int Index, ImageSource Image) {
    /// <summary>
    /// The number as given, e.g. "Emoticon 3".
    /// </summary>
    public string Name => $"Emoticon {Index}";
}

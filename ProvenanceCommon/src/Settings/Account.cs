using System.Text.Json.Serialization;
using Provenance.Common.IO;

namespace Provenance.Common.Settings;

/// <summary>A saved account: its login handle, OTP settings, auto-login choices and characters.</summary>
public sealed class Account
{
    /// <summary>A fresh identity, assigned even before any fields are filled in.</summary>
    public string Id { get; set; } = ShortId.New(8);

    /// <summary>The name shown for the account.</summary>
    public string DisplayName { get; set; } = "New account";

    /// <summary>The account's login handle.</summary>
    public string HandleName { get; set; } = "";

    /// <summary>The key for <see cref="HandleName"/>.</summary>
    public string HandleKey { get; set; } = "";

    /// <summary>The account's profile picture, stored as <c>FaceId</c>.</summary>
    [JsonPropertyName("FaceId")]
    public int ProfilePictureId { get; set; }

    /// <summary>The source of OTP values for this account.</summary>
    public string OtpSource { get; set; } = "";

    public string OtpItem { get; set; } = "";

    public string OtpAccount { get; set; } = "";

    public bool UseOtp { get; set; }

    public int HomeSlot { get; set; }

    /// <summary>
    /// An empty string is the default when nothing is chosen.
    /// </summary>
    public string AutoLoginCharacter { get; set; } = "";

    public string AutoLoginWorld { get; set; } = "";

    /// <summary>The character-select slot the auto-login presses, or null for whatever the game has saved.</summary>
    public int? AutoLoginSlot { get; set; }

    /// <summary>
    /// Starts as an empty list, so an account stored without a "Characters" key reads back with an
    /// empty list rather than null. System.Text.Json only overwrites the list when the key is
    /// present.
    /// </summary>
    public List<AccountCharacter> Characters { get; set; } = [];

    /// <summary>Restart the client when it drops the connection.</summary>
    public bool RestartOnDrop { get; set; }
}

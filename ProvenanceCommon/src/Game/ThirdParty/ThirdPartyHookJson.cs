/*
 * Saves a ThirdPartyHook as its lowercase word from ThirdPartyHooks.Word and reads it back through
 * Parse.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Provenance.Common.Game.ThirdParty;

// Which hook Provenance drives, saved by key.
public sealed class ThirdPartyHookJson : JsonConverter<ThirdPartyHook>
{
    /// <summary>
    /// Lets a JSON null reach Read, which maps it to None.
    /// </summary>
    public override bool HandleNull => true;
    /// <summary>
    /// Any unknown string parses to None; numbers and other tokens throw.
    /// </summary>
    public override ThirdPartyHook Read(ref Utf8JsonReader reader, System.Type typeToConvert, JsonSerializerOptions options) =>
        reader.TokenType switch
        {
            JsonTokenType.String => ThirdPartyHooks.Parse(reader.GetString()),
            JsonTokenType.Null => ThirdPartyHook.None,
            _ => throw new JsonException()
        };
    public override void Write(Utf8JsonWriter writer, ThirdPartyHook value, JsonSerializerOptions options) => writer.WriteStringValue(ThirdPartyHooks.Word(value));
}

using System.Text.Json;

namespace Provenance.Common.Hook;

/// <summary>What <c>pol_hook.bin</c> is doing about a request the product made of it: the request's <c>"token"</c> and <c>"state"</c>.</summary>
/// <remarks>
/// A state only answers the request whose token it carries; a line with another token is about some other request.
/// </remarks>
public sealed record HookJob(string Token, string State)
{
    public static readonly HookJob None = new("", "");

    /// <summary>The state of <paramref name="token"/>, or <c>null</c> when this line is not about <paramref name="token"/>.</summary>
    public string? StateFor(string token) =>
        !string.IsNullOrEmpty(token) && Token == token ? State : null;
    
    /// <summary>Whether a state answers the command with a failure.</summary>
    public static bool IsFailed(string? state) => state?.StartsWith("failed", StringComparison.Ordinal) == true;

    internal static HookJob Read(JsonElement e) => new(JsonFields.Str(e, "token"), JsonFields.Str(e, "state"));
}

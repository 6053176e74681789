using System.Globalization;

namespace Provenance.Common.Feeds;

/// <summary>
/// One world's live status: its name, its status word and, when known, how many
/// players are on.
/// </summary>
public sealed record WorldStatus(string Name, string Status, int? Online = null)
{
    /// <summary>The status word as shown to the user.</summary>
    public string Label => Status switch
    {
        "up" => "Up",
        "partially-down" => "Partially Down",
        "down" => "Down",
        "partial-maintenance" => "Partial Maintenance",
        "maintenance" => "Maintenance",
        _ => "Unknown",
    };

    /// <summary>
    /// Only the exact word "up" counts as up. Any other or unknown status word counts as not up,
    /// both here and in the worlds overview.
    /// </summary>
    public bool IsUp => Status == "up";

    /// <summary>
    /// How many are on, as text, or empty when unknown. A test server with nobody on
    /// shows nothing rather than a zero.
    /// </summary>
    public string OnlineText => Online is int online && (online > 0 || !TestServer)
        ? online.ToString("N0", CultureInfo.InvariantCulture) + " online"
        : "";

    /// <summary>
    /// A case-sensitive prefix match, so a name with different casing is not treated as a test
    /// server.
    /// </summary>
    private bool TestServer => Name.StartsWith("Atomos", StringComparison.Ordinal);
}

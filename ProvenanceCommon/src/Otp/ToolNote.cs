using System.Text.Json;
using Provenance.Common.IO;

namespace Provenance.Common.Otp;

// What we last learned about a downloaded tool: the version and when we checked, so an installed tool isn't checked against the
// vendor again until a day has passed.
internal sealed record ToolNote(string Version, DateTime Checked)
{
    private static readonly TimeSpan CheckEvery = TimeSpan.FromDays(1);

    /// <summary>
    /// No note means due. A Checked in the future counts as due, so a clock set back can't stop
    /// checks. Checked yesterday at 10:00 is due from 10:00 today.
    /// </summary>
    internal static bool IsDue(ToolNote? state)
    {
        if (state == null)
        {
            return true;
        }
        TimeSpan age = DateTime.UtcNow - state.Checked;
        return age < TimeSpan.Zero || age >= CheckEvery;
    }

    private static string StatePath(string dir, string tool) => Path.Combine(dir, tool + ".json");

    internal static ToolNote? Read(string dir, string tool)
    {
        try
        {
            // JSON "null" deserializes to null as well, which is also treated as due.
            return JsonSerializer.Deserialize<ToolNote>(File.ReadAllText(StatePath(dir, tool)));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;  // unreadable or unparseable: ask, don't assume
        }
    }

    /// <summary>
    /// An empty or unparseable noted version gives null, and the caller falls back to the tool's
    /// oldest allowed.
    /// </summary>
    internal static Version? NotedVersion(string dir, string tool) => System.Version.TryParse(Read(dir, tool)?.Version, out Version? v) ? v : null;

    internal static void Write(string dir, string tool, ToolNote state) => AtomicFile.Write(StatePath(dir, tool), JsonSerializer.Serialize(state));
}

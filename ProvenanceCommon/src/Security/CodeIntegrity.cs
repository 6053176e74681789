using System.Diagnostics.Eventing.Reader;

namespace Provenance.Common.Security;

/// <summary>
/// Whether Windows' Code Integrity refused to load Provenance's own files, for turning a raw "Access is denied" into
/// something that says what's actually going on and what to do about it.
/// </summary>
public static class CodeIntegrity
{
    /// <summary>The Operational log in Event Viewer: Applications and Services Logs, Microsoft, Windows, CodeIntegrity.</summary>
    private const string LogName = "Microsoft-Windows-CodeIntegrity/Operational";

    public const int PolicyViolation = 4551;

    /// <summary>The wording this class gives the person.</summary>
    public const string RefusedText = "Windows Smart App Control blocked one of Provenance's files. Smart App Control blocks "
        + "programs it doesn't recognise, and Provenance isn't digitally signed yet. Try again in a few minutes. "
        + "If it's still blocked, you can't log in with this version of Provenance on this PC.";

    /// <summary>
    /// True when the Code Integrity log has a refusal (event 3033 or 3077) of a file named one of <paramref name="fileNames"/>
    /// written since <paramref name="sinceUtc"/>. Matched by the file's name so the caller doesn't have to know where
    /// Provenance puts what.
    /// </summary>
    public static bool Refused(DateTime sinceUtc, params string[] fileNames)
    {
        try
        {
            // Two seconds of slack, so a refusal logged just before the given time is still found.
            var since = sinceUtc.ToUniversalTime().AddSeconds(-2).ToString("yyyy-MM-ddTHH:mm:ss.fffZ", System.Globalization.CultureInfo.InvariantCulture);
            using var reader = new EventLogReader(new EventLogQuery(LogName, PathType.LogName,
                "*[System[(EventID=3033 or EventID=3077) and TimeCreated[@SystemTime>='" + since + "']]]"));
            // Every matching record is read and disposed in turn; the first whose string fields
            // name a listed file ends the search.
            for (var record = reader.ReadEvent(); record is not null; record = reader.ReadEvent())
            using (record)
                foreach (var value in record.Properties.Select(p => p.Value))
                    if (value is string field && fileNames.Any(f => field.EndsWith(@"\" + f, StringComparison.OrdinalIgnoreCase)))
                        return true;
        }
        catch (Exception ex) when (ex is EventLogException or UnauthorizedAccessException)
        {
            Serilog.Log.Debug(ex, "The Code Integrity log could not be read");
        }
        return false;
    }
}

namespace Provenance.Common.PolFormat;

/// <summary>Turns an update file's version string into a base-37 number and settles whether a local version is up to date.</summary>
public static class PolVersion
{
    public static long Value(string s)
    {
        long v = 0;
        foreach (var c in s)
        {
            if (c is '\0' or ' ') break;                    // end of the string or padding
            // Only the low byte counts, so lowercase and other characters give 0. Example: "1A"
            // gives 1*37+10 = 47.
            int b = (sbyte)c;
            if (b == '_') continue;                         // skipped
            int d = b is >= '0' and <= '9' ? b - '0'
                : b is >= 'A' and <= 'Z' ? b - 'A' + 10    // letters are 10-35
                : 0;
            // Thirteen or more counted characters can overflow and wrap.
            v = v * 37 + d;
        }
        return v;
    }

    /// <summary>
    /// A local string of a different length is never up to date, whatever its value.
    /// </summary>
    public static bool UpToDate(string local, string server) => local.Length == server.Length && !(Value(local) < Value(server));
}

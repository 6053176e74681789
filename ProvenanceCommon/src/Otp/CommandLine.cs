namespace Provenance.Common.Otp;

/// <summary>Building a command line string from arguments: each argument goes in quoted, and the backslashes in front of a quote or at the end double up so it's read back as it was.</summary>
internal static class CommandLine
{
    /// <summary>
    /// The arguments a and b"c join to "a" "b\"c". An empty argument becomes "".
    /// </summary>
    internal static string Join(IEnumerable<string> args) =>
        string.Join(' ', args.Select(Quote));

    /// <summary>One argument, quoted.</summary>
    internal static string Quote(string arg)
    {
        var sb = new System.Text.StringBuilder("\"");
        for (var i = 0; i < arg.Length; i++)
        {
            // The backslashes matter only where they come to a quote.
            var slashes = 0;
            // This advances i past the backslashes. The outer i++ then skips the character just
            // written.
            for (; i < arg.Length && arg[i] == '\\'; i++)
            {
                slashes++;
            }
            if (i == arg.Length)
            {
                // Doubling trailing backslashes keeps the closing quote unescaped: a\ becomes
                // "a\\".
                sb.Append('\\', slashes * 2);
            }
            else if (arg[i] == '"')
            {
                // a\"b becomes "a\\\"b".
                sb.Append('\\', (slashes * 2) + 1).Append('"');
            }
            else
            {
                sb.Append('\\', slashes).Append(arg[i]);
            }
        }
        return sb.Append('"').ToString();
    }
}

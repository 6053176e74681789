using System.Diagnostics;

namespace Provenance.Wpf.Services;

/// <summary>Windows Explorer, for showing folders and files and opening files and links.</summary>
internal static class Explorer
{
    private static string Exe => Common.AppPaths.ExplorerExe;

    /// <summary>
    /// The trailing backslash is trimmed because "C:\" followed by a quote would read as an escaped
    /// quote on the command line.
    /// </summary>
    public static void ShowFolder(string folder) => Start("\"" + folder.TrimEnd('\\') + "\"");
    /// <summary>
    /// Explorer opens the containing folder with the file selected.
    /// </summary>
    public static void ShowFile(string file) => Start("/select,\"" + file + "\"");
    public static void OpenFile(string file) => Start("\"" + file + "\"");

    /// <summary>A page in the browser. Only web addresses are opened.</summary>
    public static void OpenLink(Uri link)
    {
        if (!link.IsAbsoluteUri || (link.Scheme != Uri.UriSchemeHttps && link.Scheme != Uri.UriSchemeHttp))
            throw new ArgumentException("Not a web link.", nameof(link));
        // A comma separates one argument from the next, so one left in an address would read as two.
        Start("\"" + link.AbsoluteUri.Replace(",", "%2C", StringComparison.Ordinal) + "\"");
    }

    /// <summary>
    /// Explorer is started directly with these arguments. The process is disposed at once and never
    /// waited on.
    /// </summary>
    private static void Start(string args)
    {
        // Goes through a replaceable starter so tests can see what would be opened.
        using (StartForTest(new ProcessStartInfo(Exe, args) { UseShellExecute = false }))
        {
        }
    }

    /// <summary>
    /// Tests replace this to capture the start info instead of launching Explorer.
    /// </summary>
    internal static Func<ProcessStartInfo, Process?> StartForTest { get; set; } = Process.Start;
}

namespace Provenance.Common.Win32;

using Microsoft.Win32;
using System.Runtime.InteropServices;
using System.Text;

/// <summary>
/// Turns a drive-letter path into the path the letter stands for, when they differ.
///
/// A process may not share the user's drive mappings, so a letter that works for the user can be missing for it.
/// A network letter is resolved through its connection, either from the system or from the user's recorded
/// connection; a substituted letter is resolved through its <c>\??\</c> device link.
/// </summary>
internal static class DriveTargets
{
    private const uint DriveRemote = 4;

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern uint GetDriveTypeW(string root);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern uint QueryDosDeviceW(string device, StringBuilder target, uint size);

    [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
    private static extern int WNetGetConnectionW(string local, StringBuilder remote, ref int length);

    public static bool HasDriveLetter(string path) =>
        path.Length >= 2 && char.IsAsciiLetter(path[0]) && path[1] == ':';

    /// <summary>
    /// Follows mapped letters inside <paramref name="path"/> until it no longer starts with one that maps elsewhere.
    ///
    /// A letter may map to another letter, so the chain is followed for at most four hops.
    /// </summary>
    public static string Real(string path)
    {
        for (int hop = 0; hop < 4 && HasDriveLetter(path); hop++)
        {
            string? target = Lookup(char.ToUpperInvariant(path[0]));
            if (target is not { Length: > 0 })
            {
                break;
            }

            path = Path.TrimEndingDirectorySeparator(target) + path[2..];
        }

        return path;
    }

    /// <summary>
    /// When the letter does not exist here, substitutes the user's recorded network connection for it.
    /// Anything else is returned unchanged.
    /// </summary>
    public static string Resolve(string path)
    {
        if (!HasDriveLetter(path) || Exists(path[0]))
        {
            return path;
        }

        string? unc = NetworkLookup(char.ToUpperInvariant(path[0]));
        return unc is { Length: > 2 } && unc.StartsWith(@"\\", StringComparison.Ordinal)
            ? unc.TrimEnd('\\') + path[2..]
            : path;
    }

    /// <summary>GetDriveTypeW returns <c>DRIVE_NO_ROOT_DIR</c> (1) for a letter that does not exist; anything else is real.</summary>
    public static bool Exists(char letter) =>
        GetDriveTypeW($"{char.ToUpperInvariant(letter)}:\\") > 1;

    /// <summary>The remote path recorded for the letter under the user's <c>Network</c> key, or null.</summary>
    private static string? FromRegistry(char letter)
    {
        try
        {
            using RegistryKey? key = Registry.CurrentUser.OpenSubKey($@"Network\{letter}");
            return key?.GetValue("RemotePath") as string;
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// A remote letter's connection from WNetGetConnection; otherwise the letter's DOS device link,
    /// when that points at a path.
    /// </summary>
    private static string? SystemLookup(char letter)
    {
        string device = $"{letter}:";
        if (GetDriveTypeW(device + "\\") == DriveRemote)
        {
            var unc = new StringBuilder(1024);
            int length = unc.Capacity;
            return WNetGetConnectionW(device, unc, ref length) == 0 ? unc.ToString() : null;
        }

        var target = new StringBuilder(1024);
        if (QueryDosDeviceW(device, target, (uint)target.Capacity) == 0)
        {
            return null;
        }

        string first = target.ToString().Split('\0')[0];
        if (first.StartsWith(@"\??\UNC\", StringComparison.OrdinalIgnoreCase))
        {
            return @"\\" + first[8..];
        }

        return first.StartsWith(@"\??\", StringComparison.Ordinal) ? first[4..] : null;
    }

    // Replaceable, so the lookups can be swapped out.
    internal static Func<char, string?> Lookup = SystemLookup;
    internal static Func<char, string?> NetworkLookup = FromRegistry;
    internal static Func<char, bool> Remote = c => GetDriveTypeW($"{char.ToUpperInvariant(c)}:\\") == DriveRemote;
}

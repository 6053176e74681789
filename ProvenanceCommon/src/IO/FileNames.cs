using System.CodeDom.Compiler;
using System.IO;
using System.Text.RegularExpressions;

namespace Provenance.Common.IO;

/// <summary>
/// A name the file system will accept: a single plain file name, with no folder part, no invalid
/// characters and no trailing period or space. A device name is checked on its own by
/// <see cref="IsDeviceName"/>.
/// </summary>
public static partial class FileNames
{
    /// <summary>
    /// Comparing with Path.GetFileName rejects any folder part. "." and ".." are refused
    /// explicitly.
    /// </summary>
    public static bool IsPlainFileName(string name) =>
        name.Length > 0 && name != "." && name != ".." && name == Path.GetFileName(name)
        && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 && !name.EndsWith('.') && !name.EndsWith(' ');

    public static bool IsDeviceName(string name) => DeviceName().IsMatch(name);

    /// <summary>
    /// Matches "con", "NUL.txt" and "com1.log", but not "console", because the device word must end
    /// at a period or at the end of the name.
    /// </summary>
    [GeneratedRegex(@"^(con|prn|aux|nul|com\d|lpt\d)(\.|$)", RegexOptions.IgnoreCase)]
    private static partial Regex DeviceName();
}

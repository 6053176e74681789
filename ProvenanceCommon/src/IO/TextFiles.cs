using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace Provenance.Common.IO;

/// <summary>
/// Reading files that aren't known to exist or be well formed: XML the engine wrote and text whose
/// first lines are all that matter of them.
/// </summary>
internal static class TextFiles
{
    /// <summary>
    /// XML the engine wrote, read with DTDs ignored and no resolver; null when it can't be read or parsed.
    /// </summary>
    public static XDocument? LoadXml(string file)
    {
        try
        {
            // DTDs ignored and no resolver, so nothing outside the file is fetched while parsing.
            using var stream = XmlReader.Create(file, XmlSettings());
            return XDocument.Load(stream);
        }
        catch (Exception ex) when (ex is XmlException or IOException or UnauthorizedAccessException
                                       or InvalidOperationException)
        {
            // the caller answers with parsing nothing, which is the right reading of either
            return null;
        }
    }

    public static XmlReaderSettings XmlSettings(bool ignoreWhitespace = false) =>
        new() { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null, IgnoreWhitespace = ignoreWhitespace };

    /// <summary>
    /// Up to the first <paramref name="maxBytes"/> bytes as UTF-8 text, without a leading byte
    /// order mark; the rest of the file is never read.
    /// </summary>
    /// <remarks>
    /// <see cref="SharedFile.OpenRead"/>, so a log the engine currently holds for writing still
    /// opens. A read that fails returns null.
    /// </remarks>
    public static string? ReadHead(string path, int maxBytes)
    {
        try
        {
            using var stream = SharedFile.OpenRead(path);
            // No larger than the file, so a small file never allocates maxBytes.
            var buffer = new byte[(int)Math.Min(stream.Length, maxBytes)];
            // A file shortened since Length was read gives fewer bytes, and only count bytes are
            // decoded.
            var count = stream.ReadAtLeast(buffer, buffer.Length, throwOnEndOfStream: false);
            // A cut through a multi-byte character decodes to U+FFFD. GetString keeps a BOM, so it
            // is trimmed afterwards.
            return new UTF8Encoding(false).GetString(buffer, 0, count).TrimStart('\uFEFF');
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A missing file raises FileNotFoundException, which is an IOException, so it also
            // comes back as null.
            return null;
        }
    }
}

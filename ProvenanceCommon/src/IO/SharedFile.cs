using System;
using System.IO;
using System.Threading;

namespace Provenance.Common.IO;

/// <summary>
/// Opening other programs' files for reading: a file one of them is saving, or two instances
/// sharing one file, is the normal state of things rather than an error.
/// </summary>
public static class SharedFile
{
    /// <summary>
    /// The share flags are what this exists for: a handle without them makes every writer wait on
    /// the reader.
    /// </summary>
    public static FileStream OpenRead(string path, int bufferSize = 4096, FileOptions options = FileOptions.None) =>
        new(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete,
            bufferSize, options);

    /// <summary>
    /// Text read under the same share flags, so a file another program holds open for writing can
    /// still be read.
    /// </summary>
    public static string ReadAllText(string path)
    {
        // StreamReader detects a byte order mark and otherwise reads UTF-8.
        using var stream = OpenRead(path);
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    /// <summary>
    /// Whole-file read with sharing flags. The share flags are necessary but not sufficient: a
    /// writer may hold an exclusive handle while it saves. While the file exists, such a refusal is
    /// retried up to <paramref name="tries"/> times rather than treated as an answer.
    /// </summary>
    public static byte[] ReadAllBytes(string path, int tries = 10)
    {
        // left counts attempts from 1. With tries 10, the tenth failure propagates; with tries 1
        // or less, the first does.
        for (var left = 1; ; left++)
        {
            try
            {
                using var stream = OpenRead(path);

                // The length is taken once. A file that shrinks before the read raises
                // EndOfStreamException, which is an IOException, so it is retried too.
                var bytes = new byte[stream.Length];
                stream.ReadExactly(bytes);
                return bytes;
            }
            catch (Exception ex) when ((ex is IOException or UnauthorizedAccessException) && left < tries &&
                                       File.Exists(path))
            {
                // The file exists, so the exception is a change of state rather than an answer:
                // a writer holding it will normally have finished by the next try.
                Thread.Sleep(50);
            }
        }
    }
}

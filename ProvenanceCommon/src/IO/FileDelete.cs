using System;
using System.IO;

namespace Provenance.Common.IO;

/// <summary>
/// For files whose absence is their point - a temporary, a marker already answered, a claim given
/// up. A file that cannot be deleted right now is left in place without complaint.
/// </summary>
public static class FileDelete
{
    public static void Try(string path)
    {
        try
        {
            // Deleting a missing file does not throw. Only I/O and access errors are swallowed;
            // anything else propagates.
            File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }
}

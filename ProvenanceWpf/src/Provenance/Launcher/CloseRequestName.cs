using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Provenance.Launcher;

internal static class CloseRequestName
{
    // The name of the event that asks the copy running from appDir with the
    // given process id to close.
    public static string For(string appDir, int pid)
    {
        // Trimming the trailing separator and upper-casing give "C:\App\" and "c:\app" the same
        // name.
        string dir = Path.TrimEndingDirectorySeparator(appDir).ToUpperInvariant();
        // 16 hex characters from the first 8 bytes of the SHA-256, e.g.
        // "Local\Provenance-close-<16 hex>-1234" for pid 1234.
        string hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(dir)), 0, 8);
        return $"Local\\Provenance-close-{hash}-{pid}";
    }
}

using System.Security.Cryptography;
using System.Text;

namespace Provenance.Launcher;

/// <summary>
/// The name of a quit request's signal: the first eight bytes of the SHA-256
/// hash of the upper-cased app folder, in hex, followed by the process id
/// </summary>
internal static class CloseRequestName
{
  /// <summary>
  /// Two spellings of the same folder that differ only in case or a trailing separator give the
  /// same name.
  /// </summary>
  public static string For(string appDir, int pid)
  {
    var canonical = Path.TrimEndingDirectorySeparator(appDir).ToUpperInvariant();
    var hash = Convert
      .ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(canonical)), 0, 8);

    // "Local\" keeps the name in this session. OpenEventW only finds an event created under
    // exactly this name.
    return $@"Local\Provenance-close-{hash}-{pid}";
  }
}

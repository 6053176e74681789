using System;

namespace Provenance.Common.IO;

/// <summary>
/// A few characters that tell two values apart in a log line, taken from a new GUID. Only the
/// wording at the point of display is shortened.
/// </summary>
public static class ShortId
{
    /// <summary>
    /// The "N" form has 32 hex digits, so length must be 0 to 32; anything outside that range
    /// throws.
    /// </summary>
    public static string New(int length) => Guid.NewGuid().ToString("N")[..length];
}

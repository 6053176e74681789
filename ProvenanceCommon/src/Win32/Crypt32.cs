namespace Provenance.Common.Win32;

using System.Runtime.InteropServices;

/// <summary>crypt32 calls: DPAPI.</summary>
internal static class Crypt32
{
    /// <summary>The output's data is freed with LocalFree.</summary>
    [DllImport("crypt32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern bool CryptProtectData(ref DataBlob data, string? description, ref DataBlob entropy,
        IntPtr reserved, IntPtr prompt, int flags, ref DataBlob output);

    [DllImport("crypt32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern bool CryptUnprotectData(ref DataBlob data, IntPtr description, ref DataBlob entropy,
        IntPtr reserved, IntPtr prompt, int flags, ref DataBlob output);
}

/// <summary>DATA_BLOB.</summary>
[StructLayout(LayoutKind.Sequential)]
internal struct DataBlob
{
    public int cbData;
    public IntPtr pbData;
}

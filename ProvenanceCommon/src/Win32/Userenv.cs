namespace Provenance.Common.Win32;

using Microsoft.Win32.SafeHandles;
using System.Runtime.InteropServices;

/// <summary>userenv calls: a user's own environment block.</summary>
internal static class Userenv
{
    /// <summary>A Unicode block, freed with <see cref="DestroyEnvironmentBlock"/>.</summary>
    [DllImport("userenv.dll", SetLastError = true)]
    public static extern bool CreateEnvironmentBlock(out IntPtr environment, SafeAccessTokenHandle token, bool inherit);

    [DllImport("userenv.dll", SetLastError = true)]
    public static extern bool DestroyEnvironmentBlock(IntPtr environment);
}

using System.Runtime.InteropServices;
using Provenance.Common.Win32;

namespace Provenance.Common.Credentials;

/// <summary>
/// Symmetric DPAPI encryption tied to the current Windows user.
/// Anything encrypted here can only be decrypted by the same account on the same machine.
/// </summary>
public static class Dpapi
{
    /// <summary>
    /// Makes DPAPI fail instead of showing a prompt; with no prompt a failed call returns null
    /// here.
    /// </summary>
    private const int CRYPTPROTECT_UI_FORBIDDEN = 0x01;

    public static byte[]? Protect(byte[] plain, byte[] entropy) => Run(plain, entropy, protect: true);
    public static byte[]? Unprotect(byte[] cipher, byte[] entropy) => Run(cipher, entropy, protect: false);

    /// <summary>Shared body — the only thing the two sides differ on is the one API call.</summary>
    private static byte[]? Run(byte[] input, byte[] entropy, bool protect)
    {
        DataBlob output = default;

        // Pinned so the GC can't move the arrays while native code reads their addresses; both
        // handles are freed in finally.
        GCHandle pin = GCHandle.Alloc(input, GCHandleType.Pinned);
        GCHandle entropyPin = GCHandle.Alloc(entropy, GCHandleType.Pinned);
        try
        {
            DataBlob inBlob = new() { cbData = input.Length, pbData = pin.AddrOfPinnedObject() };
            DataBlob entropyBlob = new() { cbData = entropy.Length, pbData = entropyPin.AddrOfPinnedObject() };

            bool ok = protect
                ? Crypt32.CryptProtectData(ref inBlob, null, ref entropyBlob, nint.Zero, nint.Zero, CRYPTPROTECT_UI_FORBIDDEN, ref output)
                : Crypt32.CryptUnprotectData(ref inBlob, nint.Zero, ref entropyBlob, nint.Zero, nint.Zero, CRYPTPROTECT_UI_FORBIDDEN, ref output);
            // Callers get null on any failure and decide for themselves whether that is an error.
            if (!ok || output.pbData == nint.Zero) return null;

            byte[] result = new byte[output.cbData];
            Marshal.Copy(output.pbData, result, 0, output.cbData);
            return result;
        }
        finally
        {
            pin.Free();
            entropyPin.Free();
            if (output.pbData != nint.Zero)
            {
                // The output may hold plaintext (the unprotect side), so it is wiped before
                // LocalFree returns it to the OS.
                for (int i = 0; i < output.cbData; i++) Marshal.WriteByte(output.pbData, i, 0);
                Kernel32.LocalFree(output.pbData);
            }
        }
    }
}

/// <summary>The PlayOnline account login.</summary>
public sealed record PolAccount(string PolId, string Password)
{
    /// <summary>
    /// Masked so logging a record never prints the login; the generated record ToString would print
    /// every member.
    /// </summary>
    public override string ToString() => "PolAccount { PolId = ***, Password = *** }";
}

/// <summary>The Square Enix login for the website/ladder side.</summary>
public sealed record SquareEnixAccount(string Username, string Password)
{
    /// <summary>
    /// Masked for the same reason as PolAccount.
    /// </summary>
    public override string ToString() => "SquareEnixAccount { Username = ***, Password = *** }";
}

namespace Provenance.Common.Win32;

using System.Runtime.InteropServices;

/// <summary>wintrust calls: Authenticode checks and the signer state they leave.</summary>
internal static class Wintrust
{
    public const uint WTD_UI_NONE = 2;
    public const uint WTD_REVOKE_NONE = 0;
    public const uint WTD_CHOICE_FILE = 1;
    public const uint WTD_STATEACTION_VERIFY = 1;
    public const uint WTD_STATEACTION_CLOSE = 2;
    public const uint WTD_REVOCATION_CHECK_NONE = 0x10;

    /// <summary>0 when trusted, else an HRESULT. A verify leaves state that a close frees.</summary>
    [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
    public static extern int WinVerifyTrust(IntPtr window, ref Guid action, ref WinTrustData data);

    /// <summary>CRYPT_PROVIDER_DATA of a verify's state.</summary>
    [DllImport("wintrust.dll")]
    public static extern IntPtr WTHelperProvDataFromStateData(IntPtr state);

    /// <summary>CRYPT_PROVIDER_SGNR of a signer, or of its countersigner.</summary>
    [DllImport("wintrust.dll")]
    public static extern IntPtr WTHelperGetProvSignerFromChain(IntPtr data, uint signer, bool counterSigner,
        uint counterSignerIndex);

    /// <summary>CRYPT_PROVIDER_CERT of a signer's chain.</summary>
    [DllImport("wintrust.dll")]
    public static extern IntPtr WTHelperGetProvCertFromChain(IntPtr signer, uint cert);
}

/// <summary>WINTRUST_FILE_INFO.</summary>
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
internal struct WinTrustFileInfo
{
    public uint cbStruct;
    [MarshalAs(UnmanagedType.LPWStr)]
    public string pcwszFilePath;
    public IntPtr hFile;
    public IntPtr pgKnownSubject;
}

/// <summary>WINTRUST_DATA.</summary>
[StructLayout(LayoutKind.Sequential)]
internal struct WinTrustData
{
    public uint cbStruct;
    public IntPtr pPolicyCallbackData;
    public IntPtr pSIPClientData;
    public uint dwUIChoice;
    public uint fdwRevocationChecks;
    public uint dwUnionChoice;
    public IntPtr pFile;
    public uint dwStateAction;
    public IntPtr hWVTStateData;
    public IntPtr pwszURLReference;
    public uint dwProvFlags;
    public uint dwUIContext;
    public IntPtr pSignatureSettings;
}

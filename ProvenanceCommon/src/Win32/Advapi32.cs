namespace Provenance.Common.Win32;

using Microsoft.Win32.SafeHandles;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;

/// <summary>advapi32 calls: Credential Manager, tokens and security descriptors.</summary>
internal static class Advapi32
{
    /// <summary>Fails with ERROR_NOT_FOUND (1168) when there is no such entry.</summary>
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern bool CredReadW(string target, uint type, uint flags, out IntPtr credential);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern bool CredWriteW(ref CREDENTIAL credential, uint flags);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern bool CredDeleteW(string target, uint type, uint flags);

    /// <summary>An array of <paramref name="count"/> pointers to CREDENTIAL, freed with <see cref="CredFree"/>.</summary>
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern bool CredEnumerateW(string filter, uint flags, out uint count, out IntPtr credentials);

    [DllImport("advapi32.dll")]
    public static extern void CredFree(IntPtr buffer);

    /// <summary>The descriptor is freed with LocalFree.</summary>
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern bool ConvertStringSecurityDescriptorToSecurityDescriptorW(string sddl, uint revision,
        out IntPtr descriptor, IntPtr size);

    [DllImport("advapi32.dll", SetLastError = true)]
    public static extern bool OpenProcessToken(IntPtr process, uint access, out SafeAccessTokenHandle token);

    /// <summary>Sets one information class; for TokenOwner the value is a pointer to the SID.</summary>
    [DllImport("advapi32.dll", SetLastError = true)]
    public static extern bool SetTokenInformation(SafeAccessTokenHandle token, int infoClass, ref IntPtr info, int size);

    [DllImport("advapi32.dll", SetLastError = true)]
    public static extern bool DuplicateTokenEx(SafeAccessTokenHandle token, uint access, IntPtr attributes,
        int impersonationLevel, int tokenType, out SafeAccessTokenHandle duplicate);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern bool CreateProcessWithTokenW(SafeAccessTokenHandle token, uint logonFlags, string? application,
        StringBuilder commandLine, uint creationFlags, IntPtr environment, string? directory,
        ref StartupInfo startup, out ProcessInformation process);

    /// <summary>0 or a Win32 error. The parts point into <paramref name="descriptor"/>, which is freed with LocalFree.</summary>
    [DllImport("advapi32.dll")]
    public static extern int GetSecurityInfo(SafeHandle handle, int objectType, uint securityInfo, out IntPtr owner,
        out IntPtr group, out IntPtr dacl, out IntPtr sacl, out IntPtr descriptor);

    /// <summary>0 or a Win32 error; a null part is left as it is unless its flag is set.</summary>
    [DllImport("advapi32.dll")]
    public static extern int SetSecurityInfo(SafeHandle handle, int objectType, uint securityInfo, byte[]? owner,
        byte[]? group, byte[]? dacl, byte[]? sacl);

    [DllImport("advapi32.dll")]
    public static extern uint GetSecurityDescriptorLength(IntPtr descriptor);
}

/// <summary>TOKEN_INFORMATION_CLASS.</summary>
internal enum TokenInformationClass
{
    TokenOwner = 4,
}

/// <summary>CREDENTIALW.</summary>
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
internal struct CREDENTIAL
{
    public uint Flags;
    public uint Type;
    public string? TargetName;
    public string? Comment;
    public FILETIME LastWritten;
    public uint CredentialBlobSize;
    public IntPtr CredentialBlob;
    public uint Persist;
    public uint AttributeCount;
    public IntPtr Attributes;
    public string? TargetAlias;
    public string? UserName;
}

/// <summary>STARTUPINFOW; <see cref="Size"/> has to be set.</summary>
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
internal struct StartupInfo
{
    public int Size;
    public string? Reserved;
    public string? Desktop;
    public string? Title;
    public int X;
    public int Y;
    public int XSize;
    public int YSize;
    public int XCountChars;
    public int YCountChars;
    public int FillAttribute;
    public int Flags;
    public short ShowWindow;
    public short Reserved2Size;
    public IntPtr Reserved2;
    public IntPtr StdInput;
    public IntPtr StdOutput;
    public IntPtr StdError;
}

/// <summary>PROCESS_INFORMATION: both handles are the caller's to close.</summary>
[StructLayout(LayoutKind.Sequential)]
internal struct ProcessInformation
{
    public IntPtr Process;
    public IntPtr Thread;
    public int ProcessId;
    public int ThreadId;
}

namespace Provenance.Common.Win32;

using Microsoft.Win32.SafeHandles;
using System.Runtime.InteropServices;

/// <summary>ntdll calls: opening a name relative to a folder already held.</summary>
internal static class Ntdll
{
    /// <summary>An NTSTATUS; 0 is success.</summary>
    [DllImport("ntdll.dll")]
    public static extern uint NtCreateFile(out SafeFileHandle file, uint access, ref ObjectAttributes attributes,
        out IoStatusBlock status, IntPtr allocationSize, uint fileAttributes, uint share, uint disposition,
        uint options, IntPtr ea, uint eaLength);
}

/// <summary>OBJECT_ATTRIBUTES: <see cref="ObjectName"/> points at a <see cref="UnicodeString"/>.</summary>
[StructLayout(LayoutKind.Sequential)]
internal struct ObjectAttributes
{
    public int Length;
    public IntPtr RootDirectory;
    public IntPtr ObjectName;
    public uint Attributes;
    public IntPtr SecurityDescriptor;
    public IntPtr SecurityQualityOfService;
}

/// <summary>UNICODE_STRING: the lengths are in bytes.</summary>
[StructLayout(LayoutKind.Sequential)]
internal struct UnicodeString
{
    public ushort Length;
    public ushort MaximumLength;
    public IntPtr Buffer;
}

/// <summary>IO_STATUS_BLOCK.</summary>
[StructLayout(LayoutKind.Sequential)]
internal struct IoStatusBlock
{
    public IntPtr Status;
    public UIntPtr Information;
}

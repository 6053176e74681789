namespace Provenance.Common.Win32;

using Microsoft.Win32.SafeHandles;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;

/// <summary>kernel32 calls: handles, processes, files, mappings, events and INI files.</summary>
internal static class Kernel32
{
    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool CloseHandle(IntPtr handle);

    /// <summary>Zero on failure; the last error says why.</summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern IntPtr OpenProcess(uint access, bool inherit, uint processId);

    /// <summary>The four times come back as FILETIME ticks.</summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool GetProcessTimes(IntPtr process, out long creation, out long exit, out long kernel, out long user);

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool TerminateProcess(IntPtr process, uint exitCode);

    /// <summary>0 when the object is signalled, 0x102 on a timeout.</summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern uint WaitForSingleObject(IntPtr handle, uint milliseconds);

    /// <summary>INVALID_HANDLE_VALUE (-1) on failure.</summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern IntPtr CreateToolhelp32Snapshot(uint flags, uint processId);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern bool Process32FirstW(IntPtr snapshot, ref ProcessEntry entry);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern bool Process32NextW(IntPtr snapshot, ref ProcessEntry entry);

    /// <summary><paramref name="size"/> goes in as the buffer's length and comes back as the path's.</summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern bool QueryFullProcessImageNameW(IntPtr process, uint flags, StringBuilder name, ref uint size);

    /// <summary>1, 2 or 3 for less, equal or greater; 0 on failure. A null locale is the user's default.</summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern int CompareStringEx(string? locale, uint flags, string a, int aLength, string b, int bLength,
        IntPtr version, IntPtr reserved, IntPtr param);

    /// <summary>The previous state, or 0 on failure.</summary>
    [DllImport("kernel32.dll")]
    public static extern uint SetThreadExecutionState(uint flags);

    /// <summary>The ANSI code page in use.</summary>
    [DllImport("kernel32.dll")]
    public static extern int GetACP();

    [DllImport("kernel32.dll", CharSet = CharSet.Ansi, SetLastError = true)]
    public static extern bool WritePrivateProfileStringA(string section, string key, string value, string file);

    /// <summary>The characters copied, not counting the final NUL.</summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Ansi, SetLastError = true)]
    public static extern int GetPrivateProfileStringA(string section, string key, string fallback, byte[] value, int size, string file);

    /// <summary>The section's key=value lines, NUL-separated; the characters copied, not counting the final NUL.</summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Ansi, SetLastError = true)]
    public static extern int GetPrivateProfileSectionA(string section, byte[] lines, int size, string file);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern int GetPrivateProfileSectionW(string section, char[] lines, int size, string file);

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool GetNamedPipeClientProcessId(SafePipeHandle pipe, out uint processId);

    /// <summary>An invalid handle on failure; the last error says why.</summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern SafeFileHandle CreateFileW(string name, uint access, uint share, IntPtr security,
        uint disposition, uint flags, IntPtr template);

    /// <summary>Fails with ERROR_ALREADY_EXISTS when anything is at the name.</summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern bool CreateDirectoryW(string name, in SecurityAttributes security);

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool GetFileInformationByHandle(SafeFileHandle file, out ByHandleFileInformation info);

    /// <summary>Reads one information class (9 is FileAttributeTagInfo).</summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool GetFileInformationByHandleEx(SafeFileHandle file, int infoClass, out AttributeTag info, int size);

    /// <summary>Sets the disposition flags (class 21) of FILE_DISPOSITION_INFO_EX.</summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool SetFileInformationByHandle(SafeFileHandle file, int infoClass, ref uint info, int size);

    /// <summary>Sets FILE_BASIC_INFO (class 0).</summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool SetFileInformationByHandle(SafeFileHandle file, int infoClass, ref BasicInfo info, int size);

    /// <summary>Sets FILE_DISPOSITION_INFO's one-byte delete flag (class 4).</summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool SetFileInformationByHandle(SafeFileHandle file, int infoClass, ref byte info, int size);

    /// <summary>The length written, not counting the NUL; the length needed when the buffer is short; 0 on failure.</summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern int GetFinalPathNameByHandleW(SafeFileHandle file, char[] path, int size, int flags);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern uint GetLongPathNameW(string shortPath, StringBuilder longPath, uint size);

    /// <summary>Reports the entry itself, links included, without following it. -1 when nothing matches.</summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern IntPtr FindFirstFileW(string name, out FindData data);

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool FindClose(IntPtr search);

    /// <summary>A file of -1 backs the mapping with the paging file.</summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern SafeMemoryMappedFileHandle CreateFileMappingW(IntPtr file, in SecurityAttributes security,
        uint protect, uint sizeHigh, uint sizeLow, string name);

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern IntPtr MapViewOfFile(SafeMemoryMappedFileHandle mapping, uint access, uint offsetHigh,
        uint offsetLow, UIntPtr size);

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool UnmapViewOfFile(IntPtr view);

    /// <summary>Auto-reset unless <paramref name="manualReset"/>.</summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern SafeWaitHandle CreateEventW(in SecurityAttributes security, bool manualReset, bool initialState,
        string name);

    /// <summary>Frees memory the system allocated for a caller; zero on success.</summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern IntPtr LocalFree(IntPtr memory);
}

/// <summary>SECURITY_ATTRIBUTES.</summary>
[StructLayout(LayoutKind.Sequential)]
internal struct SecurityAttributes
{
    public int Length;
    public IntPtr Descriptor;
    public bool InheritHandle;
}

/// <summary>BY_HANDLE_FILE_INFORMATION.</summary>
[StructLayout(LayoutKind.Sequential)]
internal struct ByHandleFileInformation
{
    public uint FileAttributes;
    public FILETIME CreationTime;
    public FILETIME LastAccessTime;
    public FILETIME LastWriteTime;
    public uint VolumeSerialNumber;
    public uint FileSizeHigh;
    public uint FileSizeLow;
    public uint NumberOfLinks;
    public uint FileIndexHigh;
    public uint FileIndexLow;
}

/// <summary>FILE_ATTRIBUTE_TAG_INFO.</summary>
[StructLayout(LayoutKind.Sequential)]
internal struct AttributeTag
{
    public uint Attributes;
    public uint ReparseTag;
}

/// <summary>FILE_BASIC_INFO: a time of zero leaves that time as it is. 40 bytes.</summary>
[StructLayout(LayoutKind.Sequential)]
internal struct BasicInfo
{
    public long CreationTime;
    public long LastAccessTime;
    public long LastWriteTime;
    public long ChangeTime;
    public uint Attributes;
}

/// <summary>WIN32_FIND_DATAW; <see cref="ReparseTag"/> is dwReserved0.</summary>
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
internal struct FindData
{
    public uint Attributes;
    public FILETIME CreationTime;
    public FILETIME LastAccessTime;
    public FILETIME LastWriteTime;
    public uint FileSizeHigh;
    public uint FileSizeLow;
    public uint ReparseTag;
    public uint Reserved1;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
    public string FileName;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 14)]
    public string AlternateFileName;
}

/// <summary>PROCESSENTRY32W; <see cref="Size"/> has to be set before the first call.</summary>
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
internal struct ProcessEntry
{
    public uint Size;
    public uint Usage;
    public uint ProcessId;
    public IntPtr DefaultHeapId;
    public uint ModuleId;
    public uint Threads;
    public uint ParentProcessId;
    public int PriorityClassBase;
    public uint Flags;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
    public string ExeFile;
}

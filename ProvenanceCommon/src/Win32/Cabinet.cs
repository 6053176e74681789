namespace Provenance.Common.Win32;

using System.Runtime.InteropServices;

/// <summary>cabinet calls: the FDI decompressor, which does its I/O through the caller's callbacks.</summary>
internal static class Cabinet
{
    /// <summary>Zero on failure, with the error in the ERF at <paramref name="erf"/>.</summary>
    [DllImport("cabinet.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr FDICreate(FnAlloc alloc, FnFree free, FnOpen open, FnRead read, FnWrite write,
        FnClose close, FnSeek seek, int cpuType, IntPtr erf);

    /// <summary>Extracts the cabinet, asking <paramref name="notify"/> what to do with each file.</summary>
    [DllImport("cabinet.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
    public static extern bool FDICopy(IntPtr fdi, string cabinet, string cabinetPath, int flags, FnNotify notify,
        IntPtr decrypt, IntPtr user);

    [DllImport("cabinet.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern bool FDIDestroy(IntPtr fdi);
}

/// <summary>Zero when the memory can't be had.</summary>
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
internal delegate IntPtr FnAlloc(int size);

[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
internal delegate void FnFree(IntPtr memory);

/// <summary>A handle of the caller's, or -1 on failure.</summary>
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
internal delegate IntPtr FnOpen([MarshalAs(UnmanagedType.LPStr)] string file, int flags, int mode);

/// <summary>The bytes read, or uint.MaxValue on failure.</summary>
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
internal delegate uint FnRead(IntPtr file, IntPtr buffer, uint count);

/// <summary>The bytes written, or uint.MaxValue on failure.</summary>
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
internal delegate uint FnWrite(IntPtr file, IntPtr buffer, uint count);

/// <summary>0 on success, -1 on failure.</summary>
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
internal delegate int FnClose(IntPtr file);

/// <summary>The new position, or -1 on failure.</summary>
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
internal delegate int FnSeek(IntPtr file, int distance, int origin);

/// <summary>What FDICopy is told for each notification; -1 stops it.</summary>
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
internal delegate IntPtr FnNotify(int type, IntPtr notification);

/// <summary>FDINOTIFICATION.</summary>
[StructLayout(LayoutKind.Sequential)]
internal struct FdiNotification
{
    public int cb;
    public IntPtr psz1;
    public IntPtr psz2;
    public IntPtr psz3;
    public IntPtr pv;
    public IntPtr hf;
    public ushort date;
    public ushort time;
    public ushort attribs;
    public ushort setID;
    public ushort iCabinet;
    public ushort iFolder;
    public int fdie;
}

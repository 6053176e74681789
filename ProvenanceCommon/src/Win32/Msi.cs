namespace Provenance.Common.Win32;

using System.Runtime.InteropServices;
using System.Text;

/// <summary>msi calls: Windows Installer databases, views and records. Each returns 0 or a Win32 error.</summary>
internal static class Msi
{
    /// <summary>The results the callers tell apart.</summary>
    public static class MsiError
    {
        public const uint Success = 0;
        public const uint MoreData = 234;
        public const uint NoMoreData = 259;
    }

    /// <summary><paramref name="persist"/> is a MSIDBOPEN_ mode or the path of an output database.</summary>
    [DllImport("msi.dll", CharSet = CharSet.Unicode)]
    public static extern uint MsiOpenDatabaseW(string path, IntPtr persist, out IntPtr database);

    [DllImport("msi.dll")]
    public static extern uint MsiCloseHandle(IntPtr handle);

    [DllImport("msi.dll", CharSet = CharSet.Unicode)]
    public static extern uint MsiDatabaseOpenViewW(IntPtr database, string query, out IntPtr view);

    /// <summary>A zero record runs a query without parameters.</summary>
    [DllImport("msi.dll")]
    public static extern uint MsiViewExecute(IntPtr view, IntPtr parameters);

    /// <summary>ERROR_NO_MORE_ITEMS once every row has been read.</summary>
    [DllImport("msi.dll")]
    public static extern uint MsiViewFetch(IntPtr view, out IntPtr record);

    [DllImport("msi.dll")]
    public static extern uint MsiViewModify(IntPtr view, int mode, IntPtr record);

    [DllImport("msi.dll")]
    public static extern uint MsiDatabaseCommit(IntPtr database);

    /// <summary>Zero when no record could be made.</summary>
    [DllImport("msi.dll")]
    public static extern IntPtr MsiCreateRecord(uint fields);

    [DllImport("msi.dll")]
    public static extern uint MsiRecordGetFieldCount(IntPtr record);

    /// <summary><paramref name="length"/> goes in as the buffer's size and comes back as the text's, without the NUL.</summary>
    [DllImport("msi.dll", CharSet = CharSet.Unicode)]
    public static extern uint MsiRecordGetStringW(IntPtr record, uint field, StringBuilder value, ref uint length);

    [DllImport("msi.dll", CharSet = CharSet.Unicode)]
    public static extern uint MsiRecordSetStringW(IntPtr record, uint field, string value);

    /// <summary>Reads the next part of a stream field; <paramref name="size"/> comes back 0 at its end.</summary>
    [DllImport("msi.dll")]
    public static extern uint MsiRecordReadStream(IntPtr record, uint field, byte[] buffer, ref uint size);

    /// <summary>An INSTALLSTATE value; 5 is INSTALLSTATE_DEFAULT.</summary>
    [DllImport("msi.dll", CharSet = CharSet.Unicode)]
    public static extern int MsiQueryProductStateW(string product);
}

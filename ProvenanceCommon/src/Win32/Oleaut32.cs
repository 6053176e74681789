namespace Provenance.Common.Win32;

using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

/// <summary>oleaut32 calls: type libraries.</summary>
internal static class Oleaut32
{
    /// <summary>An HRESULT; with <see cref="RegKind.Register"/> the library is also registered.</summary>
    [DllImport("oleaut32.dll", CharSet = CharSet.Unicode)]
    public static extern int LoadTypeLibEx(string file, RegKind kind, out ITypeLib typeLib);
}

/// <summary>REGKIND.</summary>
internal enum RegKind
{
    Register = 1,
    None = 2,
}

using static Provenance.Common.Win32.Msi;

namespace Provenance.Common.Install;

/// <summary>Asks Windows Installer about products.</summary>
public static class MsiInstaller
{
    /// Whether the product is installed (INSTALLSTATE_DEFAULT).
    public static bool IsInstalled(string productCode) => MsiQueryProductStateW(productCode) == 5;
}

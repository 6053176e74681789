namespace Provenance.Common;

using System.Runtime.CompilerServices;
using System.Text;

/// <summary>Makes the legacy code pages available as soon as the module loads.</summary>
internal static class CodePages
{
    [ModuleInitializer]
    internal static void Register() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
}

/*
 * Reads Windower's settings.xml for the profile commands. An I/O or access failure is logged,
 * shown on ProfileStatus and turned into a null result.
 */
using System.IO;
using Provenance.Common.Game.Ashita;
using Provenance.Common.Game.ThirdParty;
using Provenance.Common.Game.Windower;
using Provenance.Common.Security;
using Provenance.Wpf.ViewModels.Shared;

namespace Provenance.Wpf.ViewModels.Settings;

// Reading Windower's settings.xml for the profile commands.
public partial class HookSettings
{
    public WindowerSettingsFile ReadWindower(string dir)
    {
        try { return WindowerSettingsFile.Load(dir); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Other exception types are not caught by the filter and reach the caller.
            Serilog.Log.Warning(ex, "Could not read Windower's settings.xml"); ProfileStatus.Fail("Provenance couldn't read Windower's settings.xml. Try again in a moment."); return null;
        }
    }
}

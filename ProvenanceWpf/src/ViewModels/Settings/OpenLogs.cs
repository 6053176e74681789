/*
 * Opens the log folder in Explorer and reports the outcome on Status: a missing folder or a failed
 * open sets a failure message, and success clears it. The folder lookup and the show action are
 * replaceable delegates that default to AppPaths.Logs and Explorer.ShowFolder.
 */
using CommunityToolkit.Mvvm.Input;
using Provenance.Common;
using Provenance.Wpf.Services;
using Provenance.Wpf.ViewModels.Shared;
using Serilog;

namespace Provenance.Wpf.ViewModels.Settings;

/// <summary>The Logs section's one action: show the log folder in Explorer.</summary>
public sealed partial class OpenLogs
{
    public string Folder => FolderForTest();

    public StatusLine Status { get; } = new();

    [RelayCommand]
    private void Open()
    {
        // Read once so the existence check and the open use the same path.
        var folder = Folder;

        if (!Directory.Exists(folder))
        {
            Status.Fail("There's no logs folder at " + folder + ".");

            return;
        }

        try
        {
            ShowFolderForTest(folder);
            Status.Clear();
        }
        catch (Exception e)
        {
            Log.Warning(e, "Could not open {Folder}", folder);
            Status.Fail("Windows couldn't open the logs folder.");
        }
    }

    internal Func<string> FolderForTest { get; set; } = () => AppPaths.Logs;
    internal Action<string> ShowFolderForTest { get; set; } = Explorer.ShowFolder;
}

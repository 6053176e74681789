using System.IO;
using CommunityToolkit.Mvvm.Input;
using Provenance.Common;
using Provenance.Common.Game.ThirdParty;
using Provenance.Common.Game.Windower;
using Provenance.Common.Login;
using Provenance.Common.Settings;
using Provenance.Wpf.Services;
using Serilog;

namespace Provenance.Wpf.ViewModels.Settings;

/// <summary>
/// Acting on a row: installing one that a Windower list names but that isn't there, and opening its file,
/// folder or documentation.
/// </summary>
public partial class AddonsPluginsViewModel
{
    [RelayCommand]
    private async Task Install(AddonRow? row)
    {
        // Only Windower lists can install what they name.
        if (row == null
            || _shown is not { Platform: ThirdPartyHook.Windower } target || target.Folder is not { } dir
            || _page is not { } page)
            return;

        row.Installing = true;
        Status.Show($"Installing {row.Name}...");
        try
        {
            // The key is what the server is asked for. The name is only used for messages.
            var result = await _install(dir, page.Branch, row.Kind, row.Key);
            if (result.Installed)
                Status.Show($"{row.Name} is installed.");
            else
            {
                Log.Warning("Could not install {Name}: {Errors}", row.Key, string.Join(" | ", result.Errors));
                // The first error the installer gave, or a plain reason when it gave none.
                Status.Fail($"{row.Name} couldn't be installed. {result.Errors.FirstOrDefault() ?? "Windower's servers didn't send it."}");
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Could not install {Name}", row.Key);
            Status.Fail(ErrorText.Of(ex, $"{row.Name} couldn't be installed. Try again in a moment."));
        }
        finally
        {
            row.Installing = false;
        }

        // Either way the page is showing what the folder now holds.
        _ = Refreshing = RefreshAsync();
        // Awaited, so the command stays running until the page shows the new folder.
        await Refreshing;
    }

    [RelayCommand]
    private void OpenFolder(AddonRow? row)
    {
        if (row?.Location is not { } path)
            return;
        // Every kind except an addon is a single file. Addons are folders.
        bool isFile = row.Kind != AddonKind.Addon;
        // Gone from disk: the refresh drops or updates the row instead of sending Explorer to a
        // missing path.
        if (isFile ? !File.Exists(path) : !Directory.Exists(path))
        {
            Status.Fail($"{row.Name} isn't installed any more.");
            _ = Refreshing = RefreshAsync();
            return;
        }
        try
        {
            ShowInExplorerForTest(path, isFile);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Could not open {Path} in Explorer", path);
            Status.Fail("Windows couldn't open that folder.");
        }
    }

    /// <summary>
    /// Opens the row's documentation. A readme the page can read as text is shown in the page; anything else
    /// is handed to whatever Windows has registered for it.
    /// </summary>
    [RelayCommand]
    private void OpenDocs(AddonRow? row)
    {
        if (row?.Docs is not { } docs)
            return;
        // A folder or a web link isn't checked here. Only a file target is.
        if (docs.Kind is AddonDocsKind.Text or AddonDocsKind.Page && !File.Exists(docs.Target))
        {
            Status.Fail($"{row.Name}'s documentation isn't there any more.");
            _ = Refreshing = RefreshAsync();
            return;
        }
        if (docs.Kind == AddonDocsKind.Text)
        {
            string? text = ReadmeFiles.ReadText(docs.Target);
            // Null when the file couldn't be read as text.
            if (text != null)
                ShowReadmeForTest($"{row.Name} documentation", text, ReadmeFiles.IsMarkdown(docs.Target));
            else
                Status.Fail($"Provenance couldn't read {row.Name}'s documentation.");
            return;
        }
        try
        {
            OpenDocsForTest(docs);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Could not open the documentation for {Name}", row.Key);
            Status.Fail($"Windows couldn't open {row.Name}'s documentation.");
        }
    }
}

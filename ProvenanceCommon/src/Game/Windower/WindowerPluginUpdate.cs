/*
 * Brings the manifest's plugins up to date under the job's root folder. UpdateAllAsync filters
 * each plugin by name and by Wants, then FetchAsync downloads its dll and, for plugins with
 * resources, its zip into temp files. ExtractZip unpacks the zip before the dll is swapped in, so
 * a plugin whose resources fail keeps its old dll. Failures are recorded in the job's shared error
 * list and reported as Broken, and cancellation is checked between plugins.
 */
using System.IO.Compression;
using Provenance.Common.Security;

namespace Provenance.Common.Game.Windower;

/// <summary>
/// Updates the plugins the manifest names: each dll and, where it has them, its resources. </summary>
internal sealed class WindowerPluginUpdate
{
    private readonly WindowerUpdateFolder _job;
    private readonly WindowerServers _servers;
    private readonly string _branch;
    private readonly WindowerScanCache _cache;
    private readonly string _pluginsDir;

    // The target folder comes from the job.
    public WindowerPluginUpdate(WindowerUpdateFolder job, WindowerServers servers, string branch, WindowerScanCache? cache = null)
    {
        _job = job;
        _servers = servers;
        _branch = branch;
        // The cache may be null. It is only passed on to FileVersion.
        _cache = cache!;
        _pluginsDir = Path.Combine(_job.Root, "plugins");
    }

    public string DllPath(string name) => Path.Combine(_pluginsDir, name + ".dll");

    public async Task UpdateAllAsync(WindowerManifest manifest, bool skip, WindowerUpdateResult result)
    {
        foreach (var p in manifest.Plugins)
        {
            _job.Ct.ThrowIfCancellationRequested();

            // The name goes into both the local path and the download path, so a name that isn't
            // plain is reported and skipped before either is built.
            if (!WindowerFiles.IsPlainName(p.Name))
            {
                _job.Errors.Add("The manifest names a plugin that isn't allowed (" + p.Name + "), so it was skipped.");
                continue;
            }

            if (!Wants(p, skip))
                continue;

            // These paths are discarded after each plugin here.
            List<string> written = [];
            if (await FetchAsync(p, DllPath(p.Name), false, written) == WindowerFetchOutcome.Downloaded)
                result.PluginsUpdated.Add(p.Name);
        }
    }

    /// <summary>
    /// This uses the same filter as UpdateAllAsync but downloads nothing, so a caller can tell
    /// whether any plugin needs work.
    /// </summary>
    public bool AnyToFetch(WindowerManifest manifest, bool skip) =>
        manifest.Plugins.Any(p => WindowerFiles.IsPlainName(p.Name) && Wants(p, skip));

    private bool Wants(WindowerPlugin p, bool skip)
    {
        var dll = DllPath(p.Name);
        var absent = !File.Exists(dll);
        // An optional plugin that isn't installed is never fetched. With skip set, only a required
        // plugin that is missing gets through. For example, skip with a required plugin already
        // present returns false without reading its version.
        if (!p.Required && absent)
            return false;
        if (skip && !(p.Required && absent))
            return false;
        // Otherwise any difference from the manifest's version, older or newer, counts as wanted.
        return WindowerFiles.FileVersion(dll, _cache) != p.Version;
    }

    /// <summary>
    /// The dll, then the zip with its resources, then the dll again for the fresh date and size. </summary>
    public async Task<WindowerFetchOutcome> FetchAsync(WindowerPlugin p, string dll, bool install, List<string> written)
    {
        if (!_job.Ready(dll))
            return WindowerFetchOutcome.Broken;

        string? tempDll = null;
        string? tempZip = null;

        try
        {
            // The download is kept only if it passes LooksLikePe. WindowerHttp.Modified of the
            // current dll is sent only when install is set.
            var (dllFetch, dllTemp) = await _job.FetchToTemp(_servers.Files, _branch + "/plugins/" + p.Name + ".dll",
                install ? WindowerHttp.Modified(dll) : null, p.Name + ".dll", WindowerFiles.LooksLikePe, "The " + p.Name + ".dll that downloaded isn't a program file, so it wasn't used.");
            tempDll = dllTemp;

            var ok = tempDll != null;

            // When installing, the zip is fetched only if the dll request succeeded. On an update
            // it is fetched either way.
            if (p.Resources && (dllFetch.Ok || !install))
            {
                var (_, z) = await _job.FetchToTemp(_servers.Files, _branch + "/zips/" + p.Name + ".zip",
                    null, p.Name + ".zip", WindowerFiles.IsZip, "The " + p.Name + ".zip that downloaded isn't a zip, so it wasn't used.");
                tempZip = z;
                if (tempZip == null)
                    ok = false;
            }

            // If the dll fetch reported Downloaded but a file is still missing, the result is
            // Broken. Otherwise the dll fetch's own outcome is passed up.
            if (!ok)
                return dllFetch.Outcome == WindowerFetchOutcome.Downloaded ? WindowerFetchOutcome.Broken : dllFetch.Outcome;

            // Thumbs.db is left out only on updates, since skipThumbs is the opposite of install.
            if (tempZip != null && !ExtractZip(tempZip, p.Name, !install, written))
            {
                _job.Errors.Add("Not all of the files for " + p.Name + " could be written.");
                return WindowerFetchOutcome.Broken;
            }

            try
            {
                _job.Swap(tempDll!, dll);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                _job.Errors.Add(WindowerUpdateFolder.WriteFailed(e, p.Name + ".dll"));
                return WindowerFetchOutcome.Broken;
            }
            // This path is relative to the job root, like the ones ExtractZip records.
            written.Add(Path.Combine("plugins", p.Name + ".dll"));

            return WindowerFetchOutcome.Downloaded;
        }
        finally
        {
            // The temp downloads are deleted on every return path, including the failures above.
            if (tempDll != null)
                _job.Delete(tempDll);
            if (tempZip != null)
                _job.Delete(tempZip);
        }
    }

    /// <summary>
    /// Unpacks a plugin's resources zip, from a temp file, into the plugins folder. </summary>
    private bool ExtractZip(string zipFile, string plugin, bool skipThumbs, List<string> written)
    {
        using var archive = ZipFile.OpenRead(zipFile);

        // Write only once the whole archive has come out clean.
        List<(ZipArchiveEntry, string)> files = [];
        var unsafe_ = false;
        foreach (var entry in archive.Entries)
        {
            // Folder entries have an empty Name and have nothing to write.
            if (entry.Name.Length == 0)
                continue;

            if (skipThumbs && entry.Name == "Thumbs.db")
                continue;

            // Collapse returns null when the entry's path would end up outside the plugins folder.
            // One such entry fails the whole zip before anything is written.
            var target = PathInside.Collapse(_pluginsDir, entry.FullName);
            if (target == null)
            {
                unsafe_ = true;
                // Null characters are replaced so that the entry name can be shown in the error.
                _job.Errors.Add(plugin + ".zip has a file that would land outside the plugins folder (" + entry.FullName.Replace('\0', '?') + ").");
                continue;
            }

            files.Add((entry, target));
        }
        if (unsafe_)
            return false;

        // One failed file doesn't stop the rest, but it makes the result false.
        var allOk = true;
        foreach (var (entry, target) in files)
        {
            if (!_job.Ready(target))
            {
                allOk = false;
                continue;
            }

            try
            {
                _job.Extract(entry, target);
                written.Add(Path.GetRelativePath(_job.Root, target));
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidDataException)
            {
                allOk = false;
                _job.Errors.Add(WindowerUpdateFolder.WriteFailed(e, entry.FullName + " from " + plugin + ".zip"));
            }
        }

        return allOk;
    }
}

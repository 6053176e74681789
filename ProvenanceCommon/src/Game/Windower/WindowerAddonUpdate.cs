using System.IO.Compression;
using System.Text.Json;
using Provenance.Common.Security;

namespace Provenance.Common.Game.Windower;

// Brings Windower's addons up to date from a GitHub branch. The branch's tree id is compared with the
// cached addon list. When the branch has moved, the tree and the branch zip are fetched. Each file of an
// installed addon, and each lib, whose blob id differs from the cached list is then written from the zip.
internal sealed class WindowerAddonUpdate
{
    public WindowerAddonUpdate(WindowerUpdateFolder job, WindowerServers servers, string branch)
    {
        _job = job;
        _servers = servers;
        _branch = branch;
        _addonsDir = Path.Combine(_job.Root, "addons");                // where an addon's files are written
    }

    // Skip leaves the branch unchecked; the kept copy of addons.xml is still refreshed when there is a cached list.
    public async Task UpdateAsync(bool skip, WindowerUpdateResult result)
    {
        var cachePath = WindowerAddonTree.CachePath(_job.Root);
        var zipPath = WindowerAddonTree.ZipPath(_job.Root);
        // The cached list is only used while the zip is on disk. Without the zip it is null, so
        // the branch is always fetched and every file counts as changed.
        var cached = File.Exists(zipPath) ? WindowerAddonTree.Load(cachePath) : null;
        if (cached != null) ExtractAddonsXml(zipPath);
        if (skip) return;

        var head = await _job.Http.GetBytesAsync(_servers.GitHubApi, "branches/" + _branch, ct: _job.Ct);
        if (!head.Item1.Ok) { _job.Note("The addon list", head.Item1); return; }
        var branch = BranchTree(head.Item2);
        if (branch == null) { _job.Errors.Add("GitHub's answer about the addon branch wasn't readable."); return; }
        if (cached?.Sha == branch.Value.Sha) return;                // the branch hasn't moved since the cached list

        // The tree is only fetched from the same server the branch was asked on.
        if (!Uri.TryCreate(branch.Value.Tree + "?recursive=1", UriKind.Absolute, out var treeUri) ||
            treeUri.Host != _servers.GitHubApi.Host || treeUri.Scheme != _servers.GitHubApi.Scheme)
        {
            _job.Errors.Add("GitHub pointed the addon list somewhere unexpected, so it wasn't fetched.");
            return;
        }
        string? fresh = null, archive = null;
        try
        {
            var tree = await _job.FetchToTemp(_servers.GitHubApi, treeUri.AbsoluteUri, null, "The addon list");
            fresh = tree.Item2;
            if (fresh == null) return;
            var freshTree = WindowerAddonTree.Load(fresh);
            if (freshTree == null) { _job.Errors.Add("The addon list from GitHub wasn't readable."); return; }

            // Asked for with the date of the zip already on disk, and checked to hold the branch.
            var got = await _job.FetchToTemp(_servers.GitHubArchive, _branch + ".zip", WindowerHttp.Modified(zipPath), "The addons", RepoZipFits, "The addons zip from GitHub wasn't usable, so the addons weren't updated.");
            archive = got.Item2;
            if (archive == null) return;
            // Both targets must be ready before the zip is swapped, so neither is replaced when
            // one of them isn't.
            if (!_job.Ready(zipPath) || !_job.Ready(cachePath)) return;
            // The new zip goes in before any file is written, since every write below reads from
            // zipPath.
            _job.Swap(archive, zipPath);
            ExtractAddonsXml(zipPath);

            // What the cached list said each file is, by its path.
            var old = new Dictionary<string, string>(StringComparer.Ordinal);
            // A path listed twice in the cached list keeps its first blob id.
            foreach (var f in cached?.Addons.SelectMany(a => a.Files) ?? Array.Empty<WindowerAddonFile>()) old.TryAdd(f.Path, f.Sha);
            foreach (var f in cached?.Libs ?? Enumerable.Empty<WindowerAddonFile>()) old.TryAdd(f.Path, f.Sha);
            // Libs are written once, in their own pass, not as part of an addon.
            var libs = freshTree.Libs.Select(f => f.Path).ToHashSet(StringComparer.Ordinal);
            using var zip = ZipFile.OpenRead(zipPath);
            foreach (var addon in freshTree.Addons.Where(a => WindowerAddonTree.IsInstalled(a, _job.Root)))
            {
                var written = 0;
                foreach (var f in addon.Files.Where(f => !libs.Contains(f.Path) && Changed(f)))
                    if (WriteFile(zip, f)) written++;
                // An addon counts as updated only when at least one of its files was actually
                // written.
                if (written > 0) result.AddonsUpdated.Add(addon.Name);
            }
            foreach (var f in freshTree.Libs.Where(Changed)) if (WriteFile(zip, f)) result.LibFilesWritten++;
            // A path missing from the old list counts as changed.
            bool Changed(WindowerAddonFile f) => !old.TryGetValue(f.Path, out var was) || was != f.Sha;
            // The new list replaces the cached one only after the writes. An exception before here
            // keeps the old tree id, so the next run compares and writes again.
            _job.Swap(fresh, cachePath);
            result.AddonTreeChanged = true;
        }
        finally
        {
            if (fresh != null) _job.Delete(fresh);                 // renamed into place on success; this is what's left of a failure
            if (archive != null) _job.Delete(archive);             // swapped into place on success; this is what's left of a failure
        }
    }

    private bool RepoZipFits(string file)
    {
        try
        {
            using var zip = ZipFile.OpenRead(file);
            // Any entry under the branch's top folder is enough; the entries themselves aren't
            // checked.
            var top = WindowerAddonTree.ZipEntry(_branch, "");      // the zip is the branch's root, with its own top folder
            return zip.Entries.Any(e => e.FullName.StartsWith(top, StringComparison.Ordinal));
        }
        catch (Exception e) when (e is InvalidDataException or IOException or UnauthorizedAccessException)
        {
            // Not a zip at all, or not reachable, is the same answer as having none on the branch.
            return false;
        }
    }

    public bool WriteFile(ZipArchive zip, WindowerAddonFile f)
    {
        // List paths are relative to the Windower root. Lib files pass the same check, so they too
        // must resolve under addons.
        var dest = PathInside.Collapse(_job.Root, f.Path);
        if (dest == null || !PathInside.IsUnder(_addonsDir, dest)) { _job.Errors.Add("The addon list has a file outside the addons folder (" + f.Path + "), so it was skipped."); return false; }
        // Such a file is written only while absent; an existing copy stays even when its blob id
        // changed.
        if (WindowerAddonTree.OnlyIfMissing(f.Path) && File.Exists(dest)) return false;
        var entry = zip.GetEntry(WindowerAddonTree.ZipEntry(_branch, f.Path));
        if (entry == null) { _job.Errors.Add(f.Path + " isn't in the addons zip."); return false; }
        // A target that isn't ready is skipped without adding an error here.
        if (!_job.Ready(dest)) return false;
        try
        {
            _job.Extract(entry, dest);
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            // A file that can't be written is reported and skipped.
            _job.Errors.Add(WindowerUpdateFolder.WriteFailed(e, f.Path));
            return false;
        }
    }

    // A copy of the branch's addons/addons.xml is kept under updates/, written to a temp file first and
    // moved into place. A zip without it, or one that can't be read, leaves the copy as it is.
    private void ExtractAddonsXml(string zipPath)
    {
        var dest = Path.Combine(_job.Root, "updates", "addons.xml");
        string? temp = null;
        try
        {
            using var zip = ZipFile.OpenRead(zipPath);
            var entry = zip.GetEntry(WindowerAddonTree.ZipEntry(_branch, "addons/addons.xml"));
            if (entry == null || !_job.Ready(dest)) return;
            temp = _job.WriteEntry(entry);
            // This overwrites the kept copy. Clearing temp stops the finally from deleting the
            // moved file.
            _job.Move(temp, dest, true);
            temp = null;
        }
        catch (Exception e) when (e is InvalidDataException or IOException or UnauthorizedAccessException)
        {
        }
        finally
        {
            if (temp != null) _job.Delete(temp);
        }
    }

    // The branch's tree id and the URL of its tree, from GitHub's answer about the branch.
    private static (string Sha, string Tree)? BranchTree(byte[] json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // Each step of commit.commit.tree must be an object, with string sha and url. Anything
            // else gives null, as unparsable JSON does.
            if (root.ValueKind == JsonValueKind.Object &&
                root.TryGetProperty("commit", out var commit) && commit.ValueKind == JsonValueKind.Object &&
                commit.TryGetProperty("commit", out var inner) && inner.ValueKind == JsonValueKind.Object &&
                inner.TryGetProperty("tree", out var tree) && tree.ValueKind == JsonValueKind.Object &&
                tree.TryGetProperty("sha", out var sha) && sha.ValueKind == JsonValueKind.String &&
                tree.TryGetProperty("url", out var url) && url.ValueKind == JsonValueKind.String)
                return (sha.GetString()!, url.GetString()!);
        }
        catch (Exception e) when (e is JsonException or InvalidOperationException)
        {
        }
        return null;
    }

    private readonly WindowerUpdateFolder _job;
    private readonly WindowerServers _servers;
    private readonly string _branch;
    private readonly string _addonsDir;

    private bool IsInstalled(WindowerAddon a) => WindowerAddonTree.IsInstalled(a, _job.Root);
}

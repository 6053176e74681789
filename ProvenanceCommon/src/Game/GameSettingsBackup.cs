/*
 * Backs up a game's settings files from up to three source folders into timestamped zip files with
 * a JSON manifest, and puts them back. Sources works out the folders. BackUp scans them and
 * compares the result with the newest valid backup by name, size and write time. It reads each
 * file while watching for changes, reuses the previous backup's copy for files that keep changing,
 * writes a temporary zip inside a pinned folder, renames it to a free timestamped name and prunes
 * older backups. List, Check and Restore all validate a zip through ReadManifest. Restore backs up
 * the current files first, then pins every destination before writing any file back.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO.Compression;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Win32.SafeHandles;
using Provenance.Common.IO;
using Provenance.Common.Security;

namespace Provenance.Common.Game;

/// <summary>Keeps a copy of what the game remembers about its settings, and puts it back when asked.</summary>
public static partial class GameSettingsBackup
{
    /// <summary>How many backups are kept; the rest go.</summary>
    public const int Kept = 5;

    /// <summary>
    /// Every backup's file name starts with this. List's search pattern and the BackupName regex
    /// both rely on it, and the regex spells it out literally, so the two must change together.
    /// </summary>
    public const string NameStart = "FINAL FANTASY XI settings ";
    /// <summary>
    /// Name of the JSON inventory entry inside each zip; it is skipped wherever entries are treated
    /// as settings files.
    /// </summary>
    internal const string ManifestName = "provenance-backup.json";
    /// <summary>
    /// First segment of entry names as well as a folder name; the list patterns in IsEntry and
    /// Target compare it with exact case.
    /// </summary>
    private const string UserDir = "USER";
    private const string VirtualStoreDir = "VirtualStore";
    private const string FfxiUserDir = "ffxiuser";
    /// <summary>
    /// The one shared file kept directly in a USER folder, outside any character folder.
    /// </summary>
    private const string Shared = "tig.dat";
    /// <summary>
    /// The only two files taken from the documents-side settings folder; their names are compared
    /// ignoring case.
    /// </summary>
    private static readonly string[] FilterLists = ["allowed.txt", "prohibited.txt"];
    /// <summary>
    /// A manifest with any other Format value is rejected by ReadManifest.
    /// </summary>
    private const int ManifestFormat = 1;
    /// <summary>
    /// Per-entry cap of 16 MiB, checked against the zip's declared length and again against the
    /// bytes actually read.
    /// </summary>
    internal const long MaxFile = 16 * 1024 * 1024;
    /// <summary>
    /// Cap of 1 GiB on the summed declared sizes of all entries in one zip.
    /// </summary>
    private const long MaxTotal = 1024 * 1024 * 1024;
    /// <summary>
    /// A zip with more entries than this isn't looked at further.
    /// </summary>
    private const int MaxEntries = 100_000;

    /// <summary>
    /// Only adds indentation; property names keep their default casing, which is what the
    /// option-less Deserialize in ReadManifest expects.
    /// </summary>
    private static readonly JsonSerializerOptions Indented = new() { WriteIndented = true };

    /// <summary>
    /// The inventory written as the last zip entry: a format number, the creation time in UTC, and
    /// one record per settings file.
    /// </summary>
    internal sealed class Manifest
    {
        public int Format { get; set; }
        public DateTime Created { get; set; }
        public List<ManifestFile> Files { get; set; } = [];
    }

    /// <summary>
    /// Name is the zip entry path with forward slashes. Size and Written are the source file's
    /// stats when it was taken; Written is compared against in Same and restored as the file's last
    /// write time.
    /// </summary>
    internal sealed class ManifestFile
    {
        public string Name { get; set; } = "";
        public long Size { get; set; }
        public DateTime Written { get; set; }
    }

    /// <summary>
    /// A destination for restored files: a source root plus a character subfolder, or an empty Sub
    /// for files that sit in the root itself.
    /// </summary>
    private readonly record struct TargetDir(string Root, string Sub);

    /// <summary>
    /// Ties a set of held folder pins to the directory that entries are written into; disposing it
    /// releases the pins.
    /// </summary>
    private sealed class PinnedDir(FolderPins pins, string dir) : IDisposable
    {
        public FolderPins Pins { get; } = pins;
        public string Dir { get; } = dir;

        public void Dispose() => Pins.Dispose();
    }

    // ── Where things are ─────────────────────────────────────────────

    public static string DefaultFolder => Path.Combine(AppPaths.UserData ?? "Provenance", "Backups");

    /// <summary>The folder Provenance keeps a backup in when there isn't one, chosen or set by the person.</summary>
    public static string FolderOrDefault(string? chosen)
    {
        // Blank, whitespace-only or relative choices all fall back to the default, so a relative
        // path is never resolved against the current directory.
        string? dir = chosen?.Trim();
        return dir is { Length: > 0 } && Path.IsPathFullyQualified(dir) ? dir : DefaultFolder;
    }

    // ── Making one ───────────────────────────────────────────────────

    public static IDisposable? TryLock(TimeSpan wait)
    {
        return AdminLock.TryAcquire("game-settings-backup", wait);
    }

    public static BackupSources Sources(string ffxiFolder, string? settingsFolder,
        string? localAppData = null, string? documents = null)
    {
        // Normalised so that the part below the drive root can be cut off and reused for the
        // VirtualStore mirror.
        string ffxi = Path.TrimEndingDirectorySeparator(Path.GetFullPath(ffxiFolder));
        string root = Path.GetPathRoot(ffxi)!;
        localAppData ??= AppPaths.LocalAppData;
        // A mirror exists only for a drive-letter root such as C:\. C:\Games\Game gives
        // <LocalAppData>\VirtualStore\Games\Game\USER, while a UNC root or a relative LocalAppData
        // gives none.
        string? virtualStoreUser = root.Length == 3 && root[1] == ':' && Path.IsPathFullyQualified(localAppData)
            ? Path.Combine(localAppData, VirtualStoreDir, ffxi[root.Length..], UserDir)
            : null;
        // A chosen settings folder wins; otherwise a fixed game folder under My Games in Documents
        // is used.
        string docs = string.IsNullOrWhiteSpace(settingsFolder)
            ? Path.Combine(documents ?? AppPaths.Documents, "My Games", "FINAL FANTASY XI")
            : settingsFolder.Trim();
        // The documents-side source is dropped when its folder isn't fully qualified, so a blank
        // Documents path can't turn into a relative one.
        return new BackupSources(Path.Combine(ffxi, UserDir), virtualStoreUser,
            Path.IsPathFullyQualified(docs) ? Path.Combine(docs, FfxiUserDir) : null);
    }

    /// <summary>
    /// Files that kept changing while being read are taken as the previous backup has them, or left out
    /// when it has none. Named in what comes back either way.
    /// </summary>
    public static BackupResult BackUp(BackupSources sources, string folder, DateTime? now = null)
    {
        // Every reason a file was skipped or replaced ends up here and is handed back with the
        // result.
        List<string> leftOut = [];
        // This first pass records only paths and stats; no contents are read yet.
        var first = Scan(sources, leftOut);
        if (first.Count == 0)
        {
            return new BackupResult(BackupOutcome.NothingThere, null, leftOut);
        }
        // Made absolute so that the pin, the listing and the final rename all use one path.
        folder = Path.GetFullPath(folder);
        // Under one pin across reading and writing, so the folder name itself can't change between the comparison
        // and placing the new pack in the same folder.
        using FolderPins? pins = HoldFolder(folder)
            ?? throw new BackupFolderLinkedException(folder);
        // List sorts newest first, so this is the most recent valid backup, or null.
        var last = List(folder).FirstOrDefault();
        // Compared on the first-pass stats alone: when names, sizes and write times all match,
        // nothing is read and the existing backup's path is returned.
        if (last is not null && Same(last.Manifest, first))
        {
            return new BackupResult(BackupOutcome.Unchanged, last.Path, leftOut);
        }
        var taken = new List<BackupReader.Taken>();
        var moved = new List<BackupReader.Found>();
        foreach (var found in first)
        {
            try
            {
                // ReadSteady gives null for a file it couldn't read without the file changing;
                // such files go to moved.
                var now2 = BackupReader.ReadSteady(found);
                if (now2 is not null)
                {
                    taken.Add(now2);
                }
                else
                {
                    moved.Add(found);
                }
            }
            catch (Exception err) when (err is IOException or UnauthorizedAccessException)
            {
                // An I/O or access error while reading leaves the file out, noted with the error's
                // message.
                leftOut.Add($"{found.Entry}: {err.Message}");
            }
        }
        BackupReader.SettleDown(taken, moved, leftOut);
        // Local time names the file, and the manifest keeps the same moment in UTC.
        DateTime at = now ?? DateTime.Now;
        var manifest = new Manifest { Format = ManifestFormat, Created = at.ToUniversalTime() };
        List<(string Entry, byte[] Data, ManifestFile File)> kept = [];
        if (moved.Count > 0)
        {
            // The previous backup is opened only when some file needs its copy; if it can't be
            // opened, those files are simply left out.
            using var last2 = last is null ? null : TryOpenZip(last.Path);
            foreach (var found in moved)
            {
                // Looked up ignoring case. The old record, with its old size and date, goes into
                // the new manifest alongside the old bytes.
                var was = last is null ? null : last.Manifest.FirstOrDefault(m =>
                    m.Name.Equals(found.Entry, StringComparison.OrdinalIgnoreCase));
                if (last2 is not null && was is not null)
                {
                    if (ReadEntry(last2, was.Name) is { } data)
                    {
                        kept.Add((found.Entry, data, was));
                        leftOut.Add($"{found.Entry}: kept changing, so the copy from {Path.GetFileName(last!.Path)} went in");
                        continue;
                    }
                }
                leftOut.Add($"{found.Entry}: kept changing, so it's left out");
            }
        }
        // Every file changed and no earlier copy existed, so no zip is made.
        if (taken.Count == 0 && kept.Count == 0)
        {
            return new BackupResult(BackupOutcome.NothingThere, null, leftOut);
        }
        // A .tmp name in the same folder keeps the file out of List's *.zip pattern and keeps the
        // later rename on one volume.
        string tmp = Path.Combine(folder, $"{NameStart}{Guid.NewGuid():N}.tmp");
        try
        {
            // The archive is disposed before the rename, which finishes the zip's central
            // directory.
            using (var zfs = CreateForUser(tmp))
            using (var zip = new ZipArchive(zfs, ZipArchiveMode.Create))
            {
                foreach (var t in taken)
                {
                    // Stat.Written is a Windows file time; the manifest stores it as a UTC
                    // DateTime.
                    Add(zip, t.File.Entry, t.Data, t.Stat.Written);
                    manifest.Files.Add(new ManifestFile { Name = t.File.Entry, Size = t.Stat.Size, Written = DateTime.FromFileTimeUtc(t.Stat.Written) });
                }
                foreach (var (entry, data, taken2) in kept)
                {
                    // A reused entry keeps the previous backup's date, converted back to a file
                    // time for Add.
                    Add(zip, entry, data, taken2.Written.ToFileTimeUtc());
                    manifest.Files.Add(taken2);
                }
                // Written after every data entry, so the manifest describes exactly what was
                // added.
                using var m = zip.CreateEntry(ManifestName, CompressionLevel.Optimal).Open();
                JsonSerializer.Serialize(m, manifest, Indented);
            }
            // Only after the rename does the backup count for List, Same and Prune.
            string dest = MoveToFreeName(tmp, folder, at);
            // Once the new one is safely down: a failed backup must never take the others with it.
            Prune(folder, pins, leftOut);
            return new BackupResult(BackupOutcome.Made, dest, leftOut);
        }
        finally
        {
            // After a successful rename nothing is left at tmp; otherwise this removes the partial
            // file.
            FileDelete.Try(tmp);
        }
    }

    /// <summary>
    /// Pins the backup folder even when it doesn't exist yet, by starting from the nearest existing
    /// ancestor. A path with no existing ancestor throws.
    /// </summary>
    public static FolderPins? HoldFolder(string folder)
    {
        folder = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder));
        string anchor = folder;
        while (!Directory.Exists(anchor))
        {
            anchor = Path.GetDirectoryName(anchor)
                ?? throw new DirectoryNotFoundException($"Nothing above {folder} is there.");
        }
        return HoldFrom(anchor, folder);
    }

    private static FolderPins? HoldFrom(string anchor, string dir)
    {
        // When the anchor is a drive root and the target lies deeper, the first folder under the
        // root is created and becomes the anchor, unless the root resolves through a link, which
        // gives null. For D:\Backups\Game with only D:\ present, D:\Backups is created and
        // HoldExact works from there down to D:\Backups\Game.
        if (Path.GetDirectoryName(anchor) is null && dir.Length > anchor.Length)
        {
            if (FolderPins.ThroughLink(anchor))
            {
                return null;
            }
            anchor = Path.Join(anchor, dir[anchor.Length..].TrimStart('\\').Split('\\')[0]);
            Directory.CreateDirectory(anchor);
        }
        return FolderPins.HoldExact(anchor, dir);
    }

    /// <summary>
    /// Builds the list in a fixed order: the USER folder, its VirtualStore mirror, then the two
    /// filter lists. Entry names use forward slashes and these prefixes, which is the shape IsEntry
    /// and Target expect.
    /// </summary>
    private static List<BackupReader.Found> Scan(BackupSources s, List<string> leftOut)
    {
        var found = new List<BackupReader.Found>();
        ScanUser(s.User, "USER/", found, leftOut);
        ScanUser(s.VirtualStoreUser, "VirtualStore/USER/", found, leftOut);
        if (Place(s.FfxiUser, FfxiUserDir, leftOut) is { } gameFolder)
        {
            foreach (var list in FilterLists)
            {
                AddFound(Path.Combine(gameFolder, list), gameFolder, $"{FfxiUserDir}/{list}", false, found, leftOut);
            }
        }
        return found;
    }

    private static void ScanUser(string? root, string prefix, List<BackupReader.Found> found, List<string> leftOut)
    {
        // Takes the shared file at the top of a USER folder and the plainly named files exactly
        // one level down in character folders. Deeper folders aren't visited, and every skipped
        // name is noted.
        if (Place(root, prefix.TrimEnd('/'), leftOut) is not { } folder)
        {
            return;
        }
        AddFound(Path.Combine(folder, Shared), folder, prefix + Shared, true, found, leftOut);
        foreach (var dir in Listed(folder, prefix, leftOut, Directory.EnumerateDirectories))
        {
            string name = Path.GetFileName(dir);
            // Only 1 to 8 hex digits, such as 1a2b3c4d, make a character folder.
            if (!CharacterFolder().IsMatch(name))
            {
                leftOut.Add($"{prefix}{name}: not a character folder");
            }
            else if (FileLinks.IsLink(dir))
            {
                // A linked character folder is skipped rather than followed.
                leftOut.Add($"{prefix}{name}: a link, so it's left out");
            }
            else
            {
                foreach (var file in Listed(dir, $"{prefix}{name}", leftOut, Directory.EnumerateFiles))
                {
                    string fileName = Path.GetFileName(file);
                    if (IsFileName(fileName))
                    {
                        AddFound(file, dir, $"{prefix}{name}/{fileName}", true, found, leftOut);
                    }
                    else
                    {
                        leftOut.Add($"{prefix}{name}/{fileName}: not a name a backup takes");
                    }
                }
            }
        }
    }

    private static List<string> Listed(string dir, string what, List<string> leftOut, Func<string, IEnumerable<string>> list)
    {
        try
        {
            // The enumeration is lazy, so it is materialised inside the try. A failure part way
            // through notes the folder as unlistable and yields nothing from it.
            return [.. list(dir)];
        }
        catch (Exception err) when (err is IOException or UnauthorizedAccessException)
        {
            leftOut.Add($"{what}: couldn't be listed ({err.Message})");
            return [];
        }
    }

    private static string? Place(string? root, string what, List<string> leftOut)
    {
        // A missing root is skipped silently. A drive root, or a folder FolderPins doesn't find
        // plain under its parent, is noted as a link. Otherwise the real path is returned and used
        // for every file below it.
        if (root is null || !Directory.Exists(root))
        {
            return null;
        }
        string full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        string? parent = Path.GetDirectoryName(full);
        if (parent is null || !FolderPins.Plain(parent, full, true))
        {
            leftOut.Add($"{what}: {full} is a link, so it's left out");
            return null;
        }
        return FolderPins.RealPath(full);
    }

    private static void AddFound(string path, string folder, string entry, bool zeroIsTorn, List<BackupReader.Found> found, List<string> leftOut)
    {
        // A missing file is skipped without a note. The file is opened only to check it and
        // capture its stats, and the handle closes straight away. zeroIsTorn is true for USER
        // files and false for the filter lists.
        if (!File.Exists(path))
        {
            return;
        }
        try
        {
            using var handle = BackupReader.OpenChecked(path, folder, false, out var stat);
            found.Add(new BackupReader.Found(entry, path, folder, zeroIsTorn, stat));
        }
        catch (Exception err) when (err is IOException or UnauthorizedAccessException)
        {
            leftOut.Add($"{entry}: {err.Message}");
        }
    }

    /// <summary>
    /// What a backup checks itself against. Matched by path rather than by position because the two aren't
    /// the same list: a file that was there a day ago may not be any more, and a new one not there at all.
    /// </summary>
    private static bool Same(IReadOnlyList<ManifestFile> last, List<BackupReader.Found> now)
    {
        // Different counts can't match, which covers a file that disappeared or a new one that
        // appeared.
        if (last.Count != now.Count)
        {
            return false;
        }
        // TryAdd keeps the first record if a name repeats.
        var byName = new Dictionary<string, ManifestFile>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in last)
        {
            byName.TryAdd(file.Name, file);
        }
        // Each current file needs a record with the same size and the same write time, both
        // compared as UTC file times; any single difference means a new backup.
        return now.All(f => byName.TryGetValue(f.Entry, out var was)
            && was.Size == f.Stat.Size
            && was.Written.ToUniversalTime().ToFileTimeUtc() == f.Stat.Written);
    }

    private static void Add(ZipArchive zip, string entry, byte[] data, long written)
    {
        // Zip timestamps are local times, so the file time is converted first. Outside the
        // format's range the entry keeps its default date.
        var e = zip.CreateEntry(entry, CompressionLevel.Optimal);
        var at = DateTime.FromFileTimeUtc(written).ToLocalTime();
        // The zip format's own range; nobody's settings date from outside it.
        if (at.Year is >= 1980 and <= 2107)
        {
            e.LastWriteTime = at;
        }
        using var stream = e.Open();
        stream.Write(data);
    }

    private static SecurityIdentifier? CurrentUser()
    {
        // The SID of the account running this process, or null when the identity carries none.
        using var id = WindowsIdentity.GetCurrent();
        return id.User;
    }

    private static FileStream CreateForUser(string path)
    {
        // CreateNew fails if the name exists, and FileShare.None keeps others out while writing.
        // On a file, ListDirectory and CreateFiles are the same bits as ReadData and WriteData.
        // The current user is then given full control in the file's ACL. If that fails, the stream
        // is closed and the exception rethrown, and the caller's finally removes the file.
        var file = new FileInfo(path).Create(FileMode.CreateNew,
            FileSystemRights.ListDirectory
            | FileSystemRights.CreateFiles
            | FileSystemRights.AppendData
            | FileSystemRights.ReadExtendedAttributes
            | FileSystemRights.WriteExtendedAttributes
            | FileSystemRights.ReadAttributes
            | FileSystemRights.WriteAttributes
            | FileSystemRights.ReadPermissions
            | FileSystemRights.ChangePermissions,
            FileShare.None, 4096, FileOptions.None, null);
        try
        {
            if (CurrentUser() is { } sid)
            {
                var acl = file.GetAccessControl();
                acl.AddAccessRule(new FileSystemAccessRule(sid, FileSystemRights.FullControl, AccessControlType.Allow));
                file.SetAccessControl(acl);
            }
            return file;
        }
        catch
        {
            file.Dispose();
            throw;
        }
    }

    /// <returns>The name it ended up with.</returns>
    private static string MoveToFreeName(string tmp, string folder, DateTime at)
    {
        // Seconds resolution: a second backup within the same second becomes "<stamp> (2).zip",
        // then (3), up to (999).
        string stamp = NameStart + at.ToString("yyyy-MM-dd HH-mm-ss", CultureInfo.InvariantCulture);
        for (int n = 1; n < 1000; n++)
        {
            string dest = Path.Combine(folder, n == 1 ? $"{stamp}.zip" : $"{stamp} ({n}).zip");
            if (File.Exists(dest) || Directory.Exists(dest))
            {
                continue;
            }
            try
            {
                // No overwrite. The IOException is swallowed only when dest now exists, meaning
                // another process took the name first; any other IOException propagates.
                File.Move(tmp, dest, false);
                return dest;
            }
            catch (IOException) when (File.Exists(dest))
            {
                // Lost the race against another backup; on to the next name.
            }
        }
        throw new IOException($"There are already 999 backups called {stamp}.");
    }

    private static void Prune(string folder, FolderPins pins, List<string> leftOut)
    {
        // The new backup is in the list too, so it counts toward the Kept newest. Everything after
        // those is deleted through the pins held since BackUp began.
        foreach (var over in List(folder).Skip(Kept))
        {
            if (!pins.DeleteEntry(over.Path))
            {
                leftOut.Add($"{Path.GetFileName(over.Path)}: couldn't be deleted to keep the newest {Kept}");
            }
        }
    }

    // ── Listing, checking ────────────────────────────────────────────

    /// <summary>Newest first. Only files named and shaped like this one, and sorted against that shape too.</summary>
    public static IReadOnlyList<BackupInfo> List(string folder)
    {
        // A missing folder gives an empty list rather than an error.
        if (!Directory.Exists(folder))
        {
            return [];
        }
        var list = new List<BackupInfo>();
        // The wildcard is looser than the regex, so a name such as "<stamp> copy.zip" is filtered
        // out by BackupName below.
        foreach (var path in Directory.EnumerateFiles(folder, $"{NameStart}*.zip"))
        {
            var name = BackupName().Match(Path.GetFileName(path));
            if (!name.Success)
            {
                continue;
            }
            // Unreadable, locked or malformed zips are silently left out of the list.
            try
            {
                using var zip = OpenZip(path);
                if (Describe(path, zip) is { } b)
                {
                    // An unnumbered name counts as 1, so within one second it sorts after its
                    // "(2)" sibling.
                    list.Add(b with { Suffix = name.Groups[1].Success ? int.Parse(name.Groups[1].Value) : 1 });
                }
            }
            catch (Exception err) when (err is IOException or UnauthorizedAccessException or InvalidDataException)
            {
            }
        }
        // Same second, so the name breaks it, and by number and not letters.
        return [.. list.OrderByDescending(b => b.CreatedUtc).ThenByDescending(b => b.Suffix)];
    }

    public static BackupInfo Check(string zipPath)
    {
        // Anything that fails ReadManifest, or a zip the library can't parse, becomes
        // NotABackupException; other I/O errors pass through unchanged.
        try
        {
            using var zip = OpenZip(zipPath);
            return Describe(zipPath, zip) ?? throw new NotABackupException();
        }
        catch (InvalidDataException)
        {
            throw new NotABackupException();
        }
    }

    // ── Getting one back ─────────────────────────────────────────────

    /// <summary>
    /// Takes a backup of what's there now into <paramref name="folder"/> before writing anything, and puts
    /// the backup's files back unless <paramref name="blocked"/> gives a reason not to.
    /// </summary>
    public static RestoreResult Restore(string zipPath, BackupSources sources, string folder,
        Func<string?>? blocked = null)
    {
        // Opened with FileShare.Read, so the zip can't be written to while it is being restored
        // from.
        using var file = new FileStream(zipPath, FileMode.Open, FileAccess.Read, FileShare.Read);
        ZipArchive zip;
        try
        {
            zip = new ZipArchive(file, ZipArchiveMode.Read);
        }
        catch (InvalidDataException)
        {
            throw new NotABackupException();
        }
        using (zip)
        {
            // ReadManifest has already checked every entry's name and size, that no name repeats,
            // and the total.
            var manifest = ReadManifest(zip) ?? throw new NotABackupException();
            // Carried over as the file's date, not as whatever day it was restored.
            var written = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
            foreach (var file2 in manifest.Files)
            {
                written.TryAdd(file2.Name, file2.Written);
            }

            try
            {
                // Every data entry is fully decompressed once here, so a damaged entry is found
                // before the current files are backed up or touched.
                if (zip.Entries.Any(e => e.FullName != ManifestName && ReadEntry(e) is null))
                {
                    throw new NotABackupException();
                }
            }
            catch (InvalidDataException)
            {
                throw new NotABackupException();
            }

            BackupResult takenFirst;
            try
            {
                // The current files are backed up into the same folder first. Any failure there
                // stops the restore before anything is written, wrapped so callers can tell it
                // apart.
                takenFirst = BackUp(sources, folder);
            }
            catch (Exception err)
            {
                throw new BackupBeforeRestoreException(err);
            }
            // Asked only after that backup, so a reason that comes up while backing up still stops
            // the restore before any write.
            if (blocked?.Invoke() is { } reason)
            {
                throw Shown.Mark(new InvalidOperationException(reason));
            }
            // Notes from the backup taken first are kept, each marked as such.
            var leftOut = new List<string>(takenFirst.LeftOut.Select(l => $"before: {l}"));
            int restored = 0;
            bool touched = false;
            // Every destination pinned first, then this backup's files written into them.
            var directories = new List<(PinnedDir Pinned, IGrouping<TargetDir?, ZipArchiveEntry> Entries)>();
            try
            {
                // Grouped by destination. TargetDir is a record struct, so entries for the same
                // root and subfolder share one group and one pin.
                foreach (var group in zip.Entries.Where(e => e.FullName != ManifestName)
                    .GroupBy(e => Target(sources, e.FullName)))
                {
                    // Entries whose source folder is absent here, such as VirtualStore entries
                    // when Sources found no mirror, are noted instead of written.
                    if (group.Key is not { } dir)
                    {
                        leftOut.AddRange(group.Select(e => $"{e.FullName}: there's nowhere to put it on this PC"));
                        continue;
                    }
                    directories.Add((Pin(dir.Root, dir.Sub), group));
                }
                foreach (var (pinned, entries) in directories)
                {
                    foreach (var entry in entries)
                    {
                        // Everything was read above and is checked small enough, so this can't run out part way.
                        byte[] data = ReadEntry(entry) ?? throw new NotABackupException();
                        // Set before the write, so a failure in the very first Put is still
                        // reported as a partial restore.
                        touched = true;
                        // entry.Name is the last path segment. A restored file gets its manifest
                        // date when the manifest lists it.
                        Put(pinned.Pins, pinned.Dir, entry.Name, data,
                            written.TryGetValue(entry.FullName, out var when) ? when : null);
                        restored++;
                    }
                }
            }
            catch (Exception err) when (touched && err is not NotABackupException && !Shown.Is(err))
            {
                // Failures before any write, invalid-backup errors and exceptions marked by Shown
                // pass through unwrapped. Anything else after writing began becomes
                // RestoredPartlyException, carrying the outcome of the backup taken first.
                throw new RestoredPartlyException(takenFirst.Outcome, err);
            }
            finally
            {
                // The pins are released whether or not writing finished.
                foreach (var (pinned, _) in directories)
                {
                    pinned.Dispose();
                }
            }
            return new RestoreResult(restored, takenFirst, leftOut);
        }
    }

    /// <summary>
    /// Accepts only the shapes Scan produces: USER/tig.dat, USER/&lt;hex folder&gt;/&lt;plain
    /// name&gt; and ffxiuser/&lt;filter list&gt;, with the USER forms also allowed under
    /// VirtualStore/. Folder segments must match with exact case, file names ignoring case.
    /// VirtualStore/USER/1a2b/cfg.dat becomes USER/1a2b/cfg.dat and passes;
    /// VirtualStore/ffxiuser/allowed.txt fails.
    /// </summary>
    internal static bool IsEntry(string name)
    {
        var part = name.Split('/');
        if (part is [VirtualStoreDir, UserDir, ..])
        {
            part = part[1..];
        }
        return part switch
        {
            [UserDir, var f] => f.Equals(Shared, StringComparison.OrdinalIgnoreCase),
            [UserDir, var c, var f] => CharacterFolder().IsMatch(c) && IsFileName(f),
            [FfxiUserDir, var f] => FilterLists.Contains(f, StringComparer.OrdinalIgnoreCase),
            _ => false,
        };
    }

    /// <summary>
    /// Maps an entry to the source root and character subfolder it came from, or to null when that
    /// source is absent on this PC. File names aren't checked here; Restore only passes entries
    /// that ReadManifest accepted.
    /// </summary>
    private static TargetDir? Target(BackupSources s, string entry) => entry.Split('/') switch
    {
        [UserDir, var f] => s.User is { } u ? new TargetDir(u, "") : null,
        [UserDir, var c, var f] => s.User is { } u ? new TargetDir(u, c) : null,
        [VirtualStoreDir, UserDir, var f] => s.VirtualStoreUser is { } u ? new TargetDir(u, "") : null,
        [VirtualStoreDir, UserDir, var c, var f] => s.VirtualStoreUser is { } u ? new TargetDir(u, c) : null,
        [FfxiUserDir, var f] => s.FfxiUser is { } u ? new TargetDir(u, "") : null,
        _ => null,
    };

    /// <summary>
    /// Accepts 1 to 64 characters, starting with a letter, digit or underscore and followed by
    /// letters, digits, underscores, dots or hyphens, which FileNames also takes as plain and not a
    /// device name.
    /// </summary>
    private static bool IsFileName(string name)
        => FileNames.IsPlainFileName(name) && PlainName().IsMatch(name) && !FileNames.IsDeviceName(name);

    /// <summary>
    /// Mirrors NameStart and MoveToFreeName's stamp; group 1 is the optional number in parentheses.
    /// </summary>
    [GeneratedRegex(@"^FINAL FANTASY XI settings \d{4}-\d{2}-\d{2} \d{2}-\d{2}-\d{2}(?: \((\d{1,4})\))?\.zip$", RegexOptions.IgnoreCase)]
    private static partial Regex BackupName();

    [GeneratedRegex(@"^[0-9a-fA-F]{1,8}$")]
    private static partial Regex CharacterFolder();

    [GeneratedRegex(@"^[A-Za-z0-9_][A-Za-z0-9_.-]{0,63}$")]
    private static partial Regex PlainName();

    private static ZipArchive OpenZip(string path)
    {
        // If ZipArchive rejects the stream, the stream is closed here before rethrowing, since no
        // archive was made to dispose it.
        var stream = SharedFile.OpenRead(path, 4096, FileOptions.None);
        try
        {
            return new ZipArchive(stream, ZipArchiveMode.Read);
        }
        catch
        {
            stream.Dispose();
            throw;
        }
    }

    private static ZipArchive? TryOpenZip(string path)
    {
        // Gives null for the same failures that List ignores.
        try { return OpenZip(path); }
        catch (Exception err) when (err is IOException or UnauthorizedAccessException or InvalidDataException) { return null; }
    }

    private static BackupInfo? Describe(string path, ZipArchive zip)
    {
        if (ReadManifest(zip) is not { } manifest)
        {
            return null;
        }
        // Counts distinct hex folders across USER and VirtualStore, ignoring case: USER/1a/x,
        // VirtualStore/USER/1A/y and USER/2b/z count as 2.
        int characters = manifest.Files
            .Select(f => f.Name.Split('/') is [UserDir, var c, _] ? c
                : f.Name.Split('/') is [VirtualStoreDir, UserDir, var c2, _] ? c2 : null)
            .OfType<string>()
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Count();
        // The file count is the manifest's, not the zip's entry count.
        return new BackupInfo(path, manifest.Created.ToUniversalTime(), characters, manifest.Files.Count)
        {
            Manifest = manifest.Files,
        };
    }

    /// <summary>
    /// This backup's inventory, or <see langword="null"/> if there isn't one or the zip isn't shaped like a
    /// backup: too many entries, an entry of the wrong name or too big, a name twice, or more than
    /// <see cref="MaxTotal"/> in all.
    /// </summary>
    private static Manifest? ReadManifest(ZipArchive zip)
    {
        // Checked before anything is opened or read.
        if (zip.Entries.Count > MaxEntries)
        {
            return null;
        }
        Manifest manifest;
        long total;
        HashSet<string> seen;
        try
        {
            {
                var entry = zip.GetEntry(ManifestName);
                // The manifest has its own 64 MiB limit, separate from MaxFile.
                if (entry is null || entry.Length >= 64 * 1024 * 1024)
                {
                    return null;
                }
                using var stream = entry.Open();
                // A JSON null deserializes to null and gets the same rejection as malformed JSON.
                manifest = JsonSerializer.Deserialize<Manifest>(stream) ?? throw new InvalidDataException();
            }
        }
        catch (Exception err) when (err is JsonException or InvalidDataException)
        {
            return null;
        }
        // Every name in the manifest must have a shape that IsEntry accepts.
        if (manifest.Format != ManifestFormat || manifest.Files is null
            || manifest.Files.Any(f => f is null || !IsEntry(f.Name)))
        {
            return null;
        }
        total = 0;
        seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in zip.Entries)
        {
            if (entry.FullName == ManifestName)
            {
                continue;
            }
            // Each data entry must have a valid name, stay within MaxFile, not repeat ignoring
            // case, and keep the running total within MaxTotal; the first failure rejects the
            // whole zip. These are declared sizes, and ReadEntry checks the real bytes.
            if (IsEntry(entry.FullName) && entry.Length <= MaxFile && seen.Add(entry.FullName)
                && (total += entry.Length) <= MaxTotal)
            {
                continue;
            }
            return null;
        }
        return manifest;
    }

    private static byte[]? ReadEntry(ZipArchive zip, string name)
    {
        // Takes the first match ignoring case, the same way the manifest's names are looked up.
        var entry = zip.Entries.FirstOrDefault(e => e.FullName.Equals(name, StringComparison.OrdinalIgnoreCase));
        return entry is null ? null : ReadEntry(entry);
    }

    private static byte[]? ReadEntry(ZipArchiveEntry e)
    {
        // An entry whose declared size is over MaxFile isn't read at all.
        if (e.Length > MaxFile)
        {
            return null;
        }
        // One byte past the end is read too, so a file larger than the directory claims shows up.
        var data = new byte[e.Length + 1];
        using var stream = e.Open();
        int n = 0;
        while (n < data.Length)
        {
            int r = stream.Read(data, n, data.Length - n);
            if (r == 0)
            {
                break;
            }
            n += r;
        }
        // Gives exactly Length bytes or null: an entry declared as 10 bytes that yields 11, or
        // only 9, gives null. The slice copies into an array of the exact size.
        return n == e.Length ? data[..n] : null;
    }

    private static PinnedDir Pin(string root, string sub)
    {
        // Resolves the destination from the real path of the nearest existing folder above the
        // root, then pins down to root plus sub. For C:\Games\USER with sub 1a2b and C:\Games
        // present, git is <real C:\Games>\USER\1a2b.
        string full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        string? parent = Path.GetDirectoryName(full);
        string? anchor = parent;
        while (anchor is not null && !Directory.Exists(anchor))
        {
            anchor = Path.GetDirectoryName(anchor);
        }
        if (anchor is null || FolderPins.RealPath(anchor) is not { } real)
        {
            throw new DirectoryNotFoundException($"Nothing above {full} is there.");
        }
        string git = Path.Join(real, full[anchor.Length..].TrimStart('\\'), sub);
        // When the root's parent is missing, the existing ancestor is checked for a link before
        // anything created under it is relied on.
        if (anchor != parent && FolderPins.ThroughLink(anchor))
        {
            throw Linked(Path.Join(full, sub));
        }
        // HoldFrom gives null when a drive root resolves through a link. Both link errors are
        // marked by Shown, so Restore passes them on as they are.
        return new PinnedDir(HoldFrom(real, git)
            ?? throw Linked(git), git);
    }

    private static IOException Linked(string dir)
        => Shown.Mark(new IOException($"Nothing was restored, because {dir} goes through a link to somewhere else."));

    private static void Put(FolderPins pins, string dir, string name, byte[] data, DateTime? written)
    {
        // Flushed before the date is set, so no later buffered write moves the last write time off
        // the manifest's value. Without a date the file keeps whatever time the write gives it.
        SafeWrite.Replace(pins, dir, Path.Combine(dir, name), fs =>
        {
            fs.Write(data);
            fs.Flush();
            if (written is { } when)
            {
                File.SetLastWriteTimeUtc(fs.SafeFileHandle, when.ToUniversalTime());
            }
        });
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32.SafeHandles;
using Provenance.Common.IO;
using Provenance.Common.Win32;

namespace Provenance.Common.Security;

/// <summary>
/// Holds a root folder and the folders below it open, so that none of them can be swapped for a
/// junction or symlink while they are in use. A folder is pinned with <see cref="Pin"/>, checked
/// with <see cref="Intact"/> (which only reads the handles already held), and files listed in it are
/// checked for redirects with <see cref="Recheck"/> before they are used.
/// </summary>
public sealed class FolderPins : IDisposable
{
    /// <summary>The path we were given, full and without a trailing separator.</summary>
    private readonly string _given;

    /// <summary>The real (long) path of the root, which paths under <see cref="_given"/> are rebased onto.</summary>
    private readonly string _root;

    /// <summary>
    /// Information classes for GetFileInformationByHandleEx and SetFileInformationByHandle, and the
    /// flags of the extended disposition record.
    /// </summary>
    private const int AttributeTagInfo = 9;
    private const int FileBasicInfo = 0;
    private const int FileDispositionInfo = 4;
    private const int FileDispositionInfoEx = 21;
    private const uint DispositionDelete = 1u;
    private const uint DispositionPosix = 2u;
    private const uint DispositionIgnoreReadOnly = 16u;

    private const uint ListDirectory = 0x1, ReadAttributes = 0x80, WriteAttributes = 0x100, DeleteAccess = 0x10000;
    /// <summary>
    /// ShareReadWrite leaves out delete sharing, so a held folder can't be renamed, moved or
    /// deleted while the handle is open.
    /// </summary>
    private const uint ShareReadWrite = 3, ShareAll = 7;
    /// <summary>
    /// Backup semantics are needed to open a folder rather than a file.
    /// </summary>
    private const uint BackupSemantics = 0x02000000;
    private const uint ReadOnlyAttribute = 0x1, DirectoryAttribute = 0x10, NormalAttribute = 0x80;

    /// <summary>
    /// Pins below <paramref name="root"/>, which has to be at the spot it is named by, not somewhere a
    /// link puts it.
    /// </summary>
    public FolderPins(string root) : this(root, root) { }

    /// <summary>Every folder we're holding, mapped to its handle.</summary>
    private readonly Dictionary<string, SafeFileHandle> _held = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Pins below a root named <paramref name="given"/> whose real location is <paramref name="real"/>.
    /// </summary>
    private FolderPins(string given, string real)
    {
        // The constructor keeps two spellings: the given one, which callers use, and the resolved
        // long one, which final paths are compared against.
        _given = Path.TrimEndingDirectorySeparator(Path.GetFullPath(given));
        _root = LongName(Path.TrimEndingDirectorySeparator(Path.GetFullPath(real)));
    }

    /// <summary>The root's real (long) path.</summary>
    public string Root => _root;

    /// <summary>
    /// Pins every folder from <paramref name="root"/> down to <paramref name="dir"/>, with the root
    /// itself not allowed to go through a link. Null when that can't be done.
    /// </summary>
    public static FolderPins HoldExact(string root, string dir) => Pinned(new FolderPins(root), dir);

    public static FolderPins HoldExactOrThrow(string root, string dir, string message) =>
        HoldExact(root, dir) ?? throw Shown.Mark<IOException>(new IOException(message));

    /// <summary>
    /// Like <see cref="HoldExact"/>, but what lies above <paramref name="top"/> is followed through any
    /// links first, so a top that lives somewhere else than it is named is pinned where it really is.
    /// </summary>
    /// <returns>null when the parent of <paramref name="top"/> can't be opened or the pinning fails.</returns>
    private static FolderPins? HoldFollowingLinksAbove(string top, string dir)
    {
        // Only the folders above top are resolved. Top itself stays as named and is then pinned as
        // itself. For example, top C:\a\b with C:\a a junction to D:\x gives real D:\x\b.
        string given = Path.TrimEndingDirectorySeparator(Path.GetFullPath(top));
        string real = given;
        string? above = Path.GetDirectoryName(given);
        if (above is not null)
        {
            string? whole = RealPath(above);
            if (whole is null) return null;
            real = Path.Join(whole, Path.GetFileName(given));
        }
        return Pinned(new FolderPins(given, real), dir);
    }

    /// <summary>
    /// The existence check comes first because Pin creates missing folders, and a missing dir
    /// should fail as not found, not as a link.
    /// </summary>
    public static FolderPins HoldFollowingLinksAboveOrThrow(string top, string dir) =>
        !Directory.Exists(dir) ? throw new DirectoryNotFoundException(dir + " isn't there.")
        : HoldFollowingLinksAbove(top, dir) ?? throw LinkError(dir);

    /// <summary>
    /// On success the caller owns the handles. On a false result or an exception they are all
    /// closed here.
    /// </summary>
    private static FolderPins? Pinned(FolderPins pins, string dir)
    {
        try
        {
            if (pins.Pin(dir)) return pins;
        }
        catch
        {
            pins.Dispose();
            throw;
        }
        pins.Dispose();
        return null;
    }

    /// <summary>Where <paramref name="path"/> is, rebased onto the root's real path.</summary>
    public string Real(string path) => Rebase(path);

    /// <summary>
    /// Opens <paramref name="dir"/>, pinning every folder from the root down to it and creating
    /// missing ones on the way. A folder already pinned counts if it is still fine. False when a
    /// folder on the way is a redirect or can't be opened, or <paramref name="dir"/> isn't under the root.
    /// </summary>
    public bool Pin(string dir)
    {
        string real = Rebase(dir);
        // The root is pinned and checked first on every call, even when dir turns out to be
        // outside it.
        if (!Add(_root)) return false;
        if (real.Equals(_root, StringComparison.OrdinalIgnoreCase)) return true;
        if (!PathInside.IsUnder(_root, real)) return false;

        string path = _root;
        foreach (string part in PartsBelow(_root, real))
        {
            path = Path.Combine(path, part);
            // A folder already held is re-checked, not opened again.
            if (_held.ContainsKey(path)) { if (!Fine(path)) return false; continue; }
            if (!Directory.Exists(path)) Directory.CreateDirectory(path);
            // A folder just created is opened as itself and checked, so a link put in its place in
            // between is refused.
            if (!Add(path)) return false;
        }
        return true;
    }

    /// <summary>
    /// True when <paramref name="dir"/> and every folder from the root down to it are held and are
    /// still plain folders in place. Only reads the handles already held; opens nothing.
    /// </summary>
    public bool Intact(string dir)
    {
        string real = Rebase(dir);
        if (!PathInside.Contains(_root, real)) return false;
        string path = _root;
        if (!_held.ContainsKey(path) || !Fine(path)) return false;
        // Once contained, a path as long as the root is the root itself.
        if (real.Length == _root.Length) return true;
        foreach (string part in PartsBelow(_root, real))
        {
            path = Path.Combine(path, part);
            if (!_held.ContainsKey(path) || !Fine(path)) return false;
        }
        return true;
    }

    /// <summary>
    /// Throws unless <see cref="Intact"/>, then throws if any of <paramref name="files"/> is a redirect.
    /// </summary>
    public void Recheck(string dir, params IEnumerable<string> files)
    {
        // The folder chain is checked before any file in it.
        if (!Intact(dir)) throw LinkError(dir);
        LinkCheck.Refuse(files);
    }

    /// <summary>
    /// Lets go of a folder pinned with <see cref="Pin"/>. Harmless for one that isn't held.
    /// </summary>
    public void Release(string dir)
    {
        // The path is rebased first, so either spelling of the root finds the handle.
        if (_held.Remove(Rebase(dir), out SafeFileHandle? handle)) handle.Dispose();
    }

    /// <summary>
    /// Deletes the entry at <paramref name="path"/>, opened as itself rather than through a link, after
    /// proving that it sits directly in a held, intact folder. POSIX delete semantics are tried first;
    /// otherwise a read-only flag is cleared (refused when the file has other hard links) and the entry
    /// is marked for deletion. False when it can't be proven what is there or deleting fails.
    /// </summary>
    public bool DeleteEntry(string path)
    {
        string real = Rebase(path);
        string? dir = Path.GetDirectoryName(real);
        // The parent folder has to be held already. A path outside the root passes through Rebase
        // unchanged and is rejected here.
        if (dir is null || !_held.TryGetValue(dir, out SafeFileHandle? whole) || !Intact(dir)) return false;
        using SafeFileHandle entry = FileHandles.OpenLinkItself(FileHandles.LongPath(real),
            DeleteAccess | ReadAttributes | WriteAttributes, ShareAll);
        if (entry.IsInvalid) return false;
        // the entry has to be directly inside the folder we hold open.
        string? now = FileHandles.FinalPath(entry, true);
        string? held = FileHandles.FinalPath(whole, true);
        if (now is null || held is null ||
            !string.Equals(Path.GetDirectoryName(now), held, StringComparison.OrdinalIgnoreCase)) return false;
        // POSIX semantics drop the name at once and ignore read-only. 4 is the size of the one
        // flags word.
        uint dispose = DispositionDelete | DispositionPosix | DispositionIgnoreReadOnly;
        if (Kernel32.SetFileInformationByHandle(entry, FileDispositionInfoEx, ref dispose, 4))
            return true;
        // This is the fallback when the extended disposition is refused.
        if (!FileHandles.TryInfo(entry, out ByHandleFileInformation info)) return false;
        if ((info.FileAttributes & ReadOnlyAttribute) != 0)
        {
            // Read-only belongs to the file, not the name. Clearing it would also change every
            // other hard link.
            if (info.NumberOfLinks > 1) return false;
            BasicInfo attributes = new() { Attributes = info.FileAttributes & ~ReadOnlyAttribute };
            // In the basic-info record, attributes of zero mean "leave unchanged", so the normal
            // attribute is used to really clear them. 40 is the record's size.
            if (attributes.Attributes == 0) attributes.Attributes = NormalAttribute;
            if (!Kernel32.SetFileInformationByHandle(entry, FileBasicInfo, ref attributes, 40)) return false;
        }
        byte delete = 1;
        // This sets a one-byte delete flag. The entry goes when its handle closes at the end of
        // the using.
        return Kernel32.SetFileInformationByHandle(entry, FileDispositionInfo, ref delete, 1);
    }

    /// <summary>True when the named root folder itself is a link (a junction or a symlink) or resolves somewhere other than its name says.</summary>
    public static bool ThroughLink(string root)
    {
        string full = LongName(Path.TrimEndingDirectorySeparator(Path.GetFullPath(root)));
        using SafeFileHandle handle = FileHandles.OpenLinkItself(FileHandles.LongPath(full), ReadAttributes, ShareAll);
        // An entry that can't be opened is not judged to be a link.
        if (handle.IsInvalid) return false;
        // 8 is the size of the attributes and reparse tag pair.
        if (Kernel32.GetFileInformationByHandleEx(handle, AttributeTagInfo, out AttributeTag tag, 8)
            && LinkCheck.IsRedirect(tag.Attributes, tag.ReparseTag)) return true;
        // This also catches a root that is plain itself but reached through a link higher up.
        return !SamePlace(FileHandles.FinalPath(handle, true), Expected(full));
    }

    /// <summary>The <see cref="ThroughLink(string)"/> check for callers that need an answer rather than a failure.</summary>
    public static bool Linked(string dir)
    {
        try { return ThroughLink(dir); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        { return false; }
    }

    /// <summary>
    /// True when <paramref name="dir"/> starts with a drive letter that doesn't exist on this machine.
    /// Paths without a drive letter, like network shares, are never missing here.
    /// </summary>
    public static bool DriveMissing(string dir)
    {
        if (!DriveTargets.HasDriveLetter(dir)) return false;
        return !DriveTargets.Exists(dir[0]);
    }

    /// <summary>
    /// The real path of <paramref name="dir"/> after following every link on the way, or null when it
    /// can't be opened.
    /// </summary>
    public static string? RealPath(string dir)
    {
        using SafeFileHandle handle = FileHandles.Open(FileHandles.LongPath(Path.GetFullPath(dir)), ReadAttributes,
            ShareAll, BackupSemantics);
        // Without opening as itself, every link on the way is followed, so the final path is where
        // dir really is.
        return handle.IsInvalid ? null : FileHandles.FinalPath(handle, true);
    }

    /// <summary>
    /// Walks <paramref name="path"/> below <paramref name="root"/> without holding anything open and
    /// returns false when any existing part is a reparse point or is a file where a folder belongs (or
    /// the other way round). The walk stops with true at the first part that doesn't exist.
    /// </summary>
    public static bool Plain(string root, string path, bool lastIsFolder)
    {
        if (!PathInside.IsUnder(root, path)) return false;
        string trimmed = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        // The separator after the root is skipped. For example, root C:\data and path
        // C:\data\a\b give parts a and b.
        var parts = PartsBelow(trimmed, Path.GetFullPath(path));
        string so_far = trimmed;
        for (int i = 0; i < parts.Length; i++)
        {
            so_far = Path.Combine(so_far, parts[i]);
            FileAttributes attributes;
            try { attributes = File.GetAttributes(so_far); }
            catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException) { return true; }
            if (attributes.HasFlag(FileAttributes.ReparsePoint)) return false;
            // every part but the last has to be a folder; the last one as the caller says.
            if (attributes.HasFlag(FileAttributes.Directory) != (lastIsFolder || i < parts.Length - 1)) return false;
        }
        return true;
    }

    internal static IOException LinkError(string p) =>
        Shown.Mark<IOException>(new IOException($"Provenance won't write to {p}, it's a link to somewhere else."));

    /// <summary>The parts of <paramref name="full"/> below <paramref name="root"/>.</summary>
    internal static string[] PartsBelow(string root, string full)
        => full[(Path.EndsInDirectorySeparator(root) ? root.Length : root.Length + 1)..].Split('\\');

    /// <summary>A path under the spelling the constructor was given, rebased onto the root's real path. Anything else goes through as is.</summary>
    private string Rebase(string path)
    {
        string full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        // The boundary check keeps C:\data2 from counting as inside C:\data.
        return full.StartsWith(_given, StringComparison.OrdinalIgnoreCase)
            && (full.Length == _given.Length || full[_given.Length] == '\\')
            ? _root + full[_given.Length..] : full;
    }

    /// <summary>
    /// Opens <paramref name="dir"/> as itself (not through a link) without sharing delete, and holds it
    /// when it is a plain folder in place. True when it was already held and fine, or just added.
    /// </summary>
    private bool Add(string dir)
    {
        if (_held.ContainsKey(dir)) return Fine(dir);
        SafeFileHandle handle = FileHandles.OpenLinkItself(FileHandles.LongPath(dir), ListDirectory | ReadAttributes,
            ShareReadWrite);
        if (handle.IsInvalid) { handle.Dispose(); return false; }
        // The handle is stored before the check because Fine reads it from the map.
        _held[dir] = handle;
        if (Fine(dir)) return true;
        _held.Remove(dir);
        handle.Dispose();
        return false;
    }

    /// <summary>True when the held handle for <paramref name="dir"/> is still a plain folder, and for the root, still at its real path.</summary>
    private bool Fine(string dir)
    {
        SafeFileHandle handle = _held[dir];
        if (!Kernel32.GetFileInformationByHandleEx(handle, AttributeTagInfo, out AttributeTag tag, 8)
            || (tag.Attributes & DirectoryAttribute) == 0 || LinkCheck.IsRedirect(tag.Attributes, tag.ReparseTag)) return false;
        // Only the root is compared against its real path. Folders below are checked by their
        // attributes.
        return !dir.Equals(_root, StringComparison.OrdinalIgnoreCase)
            || SamePlace(FileHandles.FinalPath(handle, true), Expected(_root));
    }

    /// <summary>Where a handle to <paramref name="path"/> is expected to resolve, following a mapped drive letter.</summary>
    private static string Expected(string path)
    {
        string real = DriveTargets.Real(path);
        // A network path from a mapped drive is used as is. Only a local one is lengthened.
        return real == path || real.StartsWith(@"\\", StringComparison.Ordinal) ? real : LongName(real);
    }

    /// <summary>
    /// A null final path never counts as the same place. Trailing separators and case are ignored.
    /// </summary>
    private static bool SamePlace(string? a, string b) => a is not null &&
        string.Equals(a.TrimEnd('\\'), b.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);

    private static string LongName(string path)
    {
        var buffer = new System.Text.StringBuilder(1024);
        uint length = Kernel32.GetLongPathNameW(path, buffer, (uint)buffer.Capacity);
        // on failure or when the long name doesn't fit the buffer, the path stays as given.
        return length != 0 && length < buffer.Capacity ? Path.TrimEndingDirectorySeparator(buffer.ToString(0, (int)length)) : path;
    }

    public void Dispose()
    {
        // Clearing the map keeps a second Dispose or a later Release from closing a handle twice.
        foreach (SafeFileHandle handle in _held.Values) handle.Dispose();
        _held.Clear();
    }
}

using System.Collections.Concurrent;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;
using Provenance.Common.IO;
using Provenance.Common.Win32;
using Serilog;

namespace Provenance.Common.Security;

/// <summary>Folders locked to Administrators and SYSTEM: made with that ACL from the start, held open by
/// handle without delete sharing so they can't be renamed or swapped for a link while in use, and walked so
/// no link planted in them before they were locked stays. What a walk takes out goes to a quarantine folder
/// that is cleared later.</summary>
public static class LockedFolder
{
    /// <summary>
    /// SECURITY_INFORMATION bits, and the flag that keeps a written DACL from inheriting.
    /// </summary>
    private const uint OwnerSecurityInformation = 1, GroupSecurityInformation = 2, DaclSecurityInformation = 4;
    private const uint ProtectedDacl = 0x80000000;
    private const int FileObject = 1;
    private const int AttributeTagInfo = 9;
    private const uint DirectoryAttribute = 0x10;
    /// <summary>
    /// NtCreateFile: FILE_OPEN_IF, OBJ_CASE_INSENSITIVE, and a folder opened as itself for synchronous I/O.
    /// </summary>
    private const uint FileOpenIf = 3, CaseInsensitive = 0x40;
    private const uint FolderOptions = 0x1 | 0x20 | 0x00200000;
    /// <summary>
    /// A held folder is listed, its security read and rewritten, and waited on.
    /// </summary>
    private const uint HoldAccess = FileHandles.ListDirectory | FileHandles.ReadAttributes | FileHandles.ReadControl
        | FileHandles.WriteDac | FileHandles.WriteOwner | FileHandles.Synchronize;

    public static readonly SecurityIdentifier Admins = new(WellKnownSidType.BuiltinAdministratorsSid, null);
    private static readonly SecurityIdentifier LocalSystem = new(WellKnownSidType.LocalSystemSid, null);
    private static readonly SecurityIdentifier Users = new(WellKnownSidType.BuiltinUsersSid, null);

    /// <summary>The folders walked in this process, by path.</summary>
    public static ConcurrentDictionary<string, bool> Walked { get; } = new(StringComparer.OrdinalIgnoreCase);

    public static bool IsAdminOrSystem(SecurityIdentifier sid) => sid == Admins || sid == LocalSystem;

    /// <summary>The lock: owned by <paramref name="owner"/>, full control for SYSTEM and Administrators, read for
    /// Users when <paramref name="usersMayRead"/>; nothing inherited from above, all of it passed down.</summary>
    public static DirectorySecurity Intended(SecurityIdentifier owner, bool usersMayRead)
    {
        const InheritanceFlags down = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;
        var security = new DirectorySecurity();
        security.SetOwner(owner);
        security.SetAccessRuleProtection(true, false);
        security.AddAccessRule(new(LocalSystem, FileSystemRights.FullControl, down, PropagationFlags.None, AccessControlType.Allow));
        security.AddAccessRule(new(Admins, FileSystemRights.FullControl, down, PropagationFlags.None, AccessControlType.Allow));
        if (usersMayRead)
            security.AddAccessRule(new(Users, FileSystemRights.ReadAndExecute, down, PropagationFlags.None, AccessControlType.Allow));
        return security;
    }

    public static DirectorySecurity Intended(bool usersMayRead) => Intended(Admins, usersMayRead);

    /// <summary>Whether <paramref name="current"/> is the lock <see cref="Intended(SecurityIdentifier, bool)"/> makes:
    /// the same owner, a protected DACL and the same rules, no more.</summary>
    public static bool IsLocked(DirectorySecurity current, SecurityIdentifier owner, bool usersMayRead) =>
        current.AreAccessRulesProtected
        && current.GetOwner(typeof(SecurityIdentifier)) is SecurityIdentifier have && have == owner
        && Rules(current).SetEquals(Rules(Intended(owner, usersMayRead)));

    private static HashSet<string> Rules(DirectorySecurity security) =>
        security.GetAccessRules(true, true, typeof(SecurityIdentifier)).Cast<FileSystemAccessRule>()
            .Select(r => $"{r.IdentityReference.Value} {r.AccessControlType} {(int)r.FileSystemRights:X} " +
                $"{r.InheritanceFlags} {r.PropagationFlags} {r.IsInherited}")
            .ToHashSet();

    /// <summary>Makes the folder <paramref name="path"/> with <paramref name="security"/>'s DACL from the start; its
    /// owner is the one this process gives new files. Throws when anything is at the name already.</summary>
    public static void CreateLocked(string path, DirectorySecurity security)
    {
        var pin = GCHandle.Alloc(Descriptor(security, OwnerSecurityInformation | GroupSecurityInformation), GCHandleType.Pinned);
        try
        {
            var attributes = new SecurityAttributes
            {
                Length = Marshal.SizeOf<SecurityAttributes>(),
                Descriptor = pin.AddrOfPinnedObject(),
            };
            if (!Kernel32.CreateDirectoryW(FileHandles.LongPath(path), attributes))
                throw new IOException($"Provenance couldn't make {path}.", new Win32Exception(Marshal.GetLastPInvokeError()));
        }
        finally { pin.Free(); }
    }

    /// <summary>Opens <paramref name="path"/> as a locked folder, making it when it's missing, and holds it open
    /// without delete sharing. Something at the name that isn't a plain folder is moved into <paramref name="bin"/>
    /// and a folder made in its place; without a bin that throws. Fresh is true when the lock had to be written
    /// now, so what's inside hasn't been walked under it.</summary>
    public static (SafeFileHandle Handle, bool Fresh) Hold(string path, bool usersMayRead, string? bin)
    {
        path = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        var intended = Intended(Admins, usersMayRead);
        using var parent = FileHandles.Open(FileHandles.LongPath(Path.GetDirectoryName(path)!),
            FileHandles.ListDirectory | FileHandles.Synchronize, FileHandles.ShareAll, FileHandles.BackupSemantics);
        if (parent.IsInvalid)
            throw new IOException($"Provenance couldn't open the folder above {path}.", new Win32Exception(Marshal.GetLastPInvokeError()));
        for (int tries = 0; ; tries++)
        {
            var (handle, status) = OpenAt(parent, Path.GetFileName(path), HoldAccess, FileHandles.ShareReadWrite, FileOpenIf,
                intended, OwnerSecurityInformation | GroupSecurityInformation);
            if (status == 0 && Look(handle) is { Read: true, IsDir: true, IsLink: false })
            {
                try { return (handle, Lock(handle, path, intended, usersMayRead)); }
                catch { handle.Dispose(); throw; }
            }
            handle.Dispose();
            // One move aside: what is made in its place is a plain folder, or something else is wrong.
            if (bin is null || tries > 0)
                throw new IOException($"Provenance can't use {path}: what's there isn't a folder it can lock ({status:X8}).");
            Quarantine(path, bin);
        }
    }

    /// <summary>Writes the lock unless it's there already and proves it took; true when it had to be written.</summary>
    private static bool Lock(SafeFileHandle handle, string path, DirectorySecurity intended, bool usersMayRead)
    {
        if (ReadSecurity(handle).Security is { } now && IsLocked(now, Admins, usersMayRead)) return false;
        if (!Write(handle, intended, out int code) || ReadSecurity(handle).Security is not { } written
            || !IsLocked(written, Admins, usersMayRead))
            throw new IOException($"Provenance couldn't lock {path}.", code == 0 ? null : new Win32Exception(code));
        return true;
    }

    /// <summary>Holds <paramref name="name"/> in the folder <paramref name="parent"/> is open on as this program's own,
    /// making it locked when it's missing. One already there is its own only when it's a plain folder at
    /// <paramref name="path"/>, owned by Administrators or SYSTEM, holding nothing but plain entries named in
    /// <paramref name="ownNames"/>; its lock is then put right. Null when it isn't this program's.</summary>
    public static SafeFileHandle? HoldOwn(SafeFileHandle parent, string path, string name, IReadOnlyCollection<string> ownNames)
    {
        var intended = Intended(true);
        var own = new HashSet<string>(ownNames, StringComparer.OrdinalIgnoreCase);
        var (handle, status) = OpenAt(parent, name, HoldAccess, FileHandles.ShareRead, FileOpenIf, intended,
            OwnerSecurityInformation | GroupSecurityInformation);
        if (status == 0
            && Look(handle) is { Read: true, IsDir: true, IsLink: false }
            && FileHandles.FinalPath(handle, false) is { } real
            && string.Equals(Path.TrimEndingDirectorySeparator(real), path, StringComparison.OrdinalIgnoreCase)
            && ReadSecurity(handle).Security is { } security
            && security.GetOwner(typeof(SecurityIdentifier)) is SecurityIdentifier owner && IsAdminOrSystem(owner)
            && Directory.EnumerateFileSystemEntries(path).All(entry => own.Contains(Path.GetFileName(entry))
                && !File.GetAttributes(entry).HasFlag(FileAttributes.ReparsePoint))
            && (IsLocked(security, Admins, true) || Write(handle, intended, out _)))
            return handle;
        handle.Dispose();
        return null;
    }

    /// <summary>Opens or makes the folder <paramref name="name"/> inside the one <paramref name="parent"/> is open on,
    /// by handle rather than path and as itself rather than through a link. A folder made here gets
    /// <paramref name="security"/> less the parts <paramref name="leaveOut"/> names (SECURITY_INFORMATION bits),
    /// which the system fills in as for any new folder. Status is the NTSTATUS, 0 on success.</summary>
    public static unsafe (SafeFileHandle Handle, uint Status) OpenAt(SafeFileHandle parent, string name, uint access,
        uint share, uint disposition, DirectorySecurity security, uint leaveOut)
    {
        byte[] descriptor = Descriptor(security, leaveOut);
        bool added = false;
        parent.DangerousAddRef(ref added);
        try
        {
            fixed (char* text = name)
            fixed (byte* sd = descriptor)
            {
                var objectName = new UnicodeString
                {
                    Length = (ushort)(name.Length * 2),
                    MaximumLength = (ushort)(name.Length * 2),
                    Buffer = (IntPtr)text,
                };
                var attributes = new ObjectAttributes
                {
                    Length = Marshal.SizeOf<ObjectAttributes>(),
                    RootDirectory = parent.DangerousGetHandle(),
                    ObjectName = (IntPtr)(&objectName),
                    Attributes = CaseInsensitive,
                    SecurityDescriptor = (IntPtr)sd,
                };
                uint status = Ntdll.NtCreateFile(out SafeFileHandle handle, access, ref attributes, out _, IntPtr.Zero, 0,
                    share, disposition, FolderOptions, IntPtr.Zero, 0);
                return (handle, status);
            }
        }
        finally
        {
            if (added) parent.DangerousRelease();
        }
    }

    /// <summary>The self-relative descriptor a folder is made with: <paramref name="security"/> without the parts
    /// <paramref name="leaveOut"/> names.</summary>
    private static byte[] Descriptor(DirectorySecurity security, uint leaveOut)
    {
        var sections = AccessControlSections.None;
        if ((leaveOut & OwnerSecurityInformation) == 0) sections |= AccessControlSections.Owner;
        if ((leaveOut & GroupSecurityInformation) == 0) sections |= AccessControlSections.Group;
        if ((leaveOut & DaclSecurityInformation) == 0) sections |= AccessControlSections.Access;
        var raw = new RawSecurityDescriptor(security.GetSecurityDescriptorSddlForm(sections));
        var bytes = new byte[raw.BinaryLength];
        raw.GetBinaryForm(bytes, 0);
        return bytes;
    }

    /// <summary>Writes <paramref name="security"/>'s owner, when it has one, and its DACL, protected from
    /// inheritance, to what <paramref name="handle"/> is open on. <paramref name="code"/> is the Win32 error, 0 on
    /// success.</summary>
    public static bool Write(SafeFileHandle handle, DirectorySecurity security, out int code)
    {
        var raw = new RawSecurityDescriptor(security.GetSecurityDescriptorBinaryForm(), 0);
        byte[]? owner = null;
        if (raw.Owner is { } sid)
        {
            owner = new byte[sid.BinaryLength];
            sid.GetBinaryForm(owner, 0);
        }
        var dacl = new byte[raw.DiscretionaryAcl!.BinaryLength];
        raw.DiscretionaryAcl.GetBinaryForm(dacl, 0);
        code = Advapi32.SetSecurityInfo(handle, FileObject,
            DaclSecurityInformation | ProtectedDacl | (owner is null ? 0 : OwnerSecurityInformation), owner, null, dacl, null);
        return code == 0;
    }

    /// <summary>The owner, group and DACL of what <paramref name="handle"/> is open on. Security is null and Error
    /// the Win32 error when they can't be read.</summary>
    public static (DirectorySecurity? Security, int Error) ReadSecurity(SafeFileHandle handle)
    {
        int error = Advapi32.GetSecurityInfo(handle, FileObject,
            OwnerSecurityInformation | GroupSecurityInformation | DaclSecurityInformation,
            out _, out _, out _, out _, out IntPtr descriptor);
        if (error != 0) return (null, error);
        try
        {
            var bytes = new byte[Advapi32.GetSecurityDescriptorLength(descriptor)];
            Marshal.Copy(descriptor, bytes, 0, bytes.Length);
            var security = new DirectorySecurity();
            security.SetSecurityDescriptorBinaryForm(bytes);
            return (security, 0);
        }
        finally { Kernel32.LocalFree(descriptor); }
    }

    /// <summary>What a handle is open on: whether that could be read, and whether it's a folder and a junction or
    /// symlink.</summary>
    public readonly record struct Seen(bool Read, bool IsDir, bool IsLink);

    public static Seen Look(SafeFileHandle handle) =>
        Kernel32.GetFileInformationByHandleEx(handle, AttributeTagInfo, out AttributeTag tag, 8)
            ? new(true, (tag.Attributes & DirectoryAttribute) != 0, LinkCheck.IsRedirect(tag.Attributes, tag.ReparseTag))
            : default;

    /// <summary>Moves into <paramref name="bin"/> every entry of the held folder at <paramref name="path"/> that is a
    /// link or a file with other names as well; with <paramref name="deep"/> it goes on into the subfolders, holding
    /// each while it's walked. The bin itself is left where it is.</summary>
    public static void WalkHeld(SafeFileHandle held, string path, bool deep, string bin)
    {
        if (Look(held) is not { Read: true, IsDir: true, IsLink: false })
            throw new IOException($"{path} isn't the folder Provenance holds any more.");
        foreach (var entry in Directory.EnumerateFileSystemEntries(path).ToList())
        {
            if (string.Equals(entry, bin, StringComparison.OrdinalIgnoreCase)) continue;
            Seen seen;
            int names = 1;
            using (var handle = FileHandles.OpenLinkItself(FileHandles.LongPath(entry), FileHandles.ReadAttributes, FileHandles.ShareAll))
            {
                if (handle.IsInvalid || !(seen = Look(handle)).Read)
                {
                    Log.Warning("{Entry} couldn't be looked at, so it's left as it is", entry);
                    continue;
                }
                if (!seen.IsDir) names = FileLinks.Count(handle);
            }
            if (seen.IsLink || names > 1)
            {
                Quarantine(entry, bin);
            }
            else if (deep && seen.IsDir)
            {
                using var sub = FileHandles.OpenLinkItself(FileHandles.LongPath(entry),
                    FileHandles.ListDirectory | FileHandles.ReadAttributes | FileHandles.Synchronize, FileHandles.ShareReadWrite);
                if (!sub.IsInvalid) WalkHeld(sub, entry, true, bin);
            }
        }
        Walked[path] = true;
    }

    /// <summary>Moves whatever is at <paramref name="path"/> into <paramref name="bin"/> under a new name, the link
    /// itself rather than what it leads to.</summary>
    private static void Quarantine(string path, string bin)
    {
        var target = Path.Combine(bin, Guid.NewGuid().ToString("N"));
        Log.Warning("{Path} isn't what Provenance keeps there; it's moved to {Target}", path, target);
        if (File.GetAttributes(path).HasFlag(FileAttributes.Directory)) Directory.Move(path, target);
        else File.Move(path, target);
    }

    /// <summary>Empties <paramref name="bin"/> in the background. Links in it are removed, never followed; what
    /// can't be removed now stays for the next time.</summary>
    public static void ClearLater(string bin) => Task.Run(() =>
    {
        try
        {
            foreach (var entry in Directory.EnumerateFileSystemEntries(bin))
            {
                try
                {
                    var attributes = File.GetAttributes(entry);
                    if (!attributes.HasFlag(FileAttributes.Directory)) File.Delete(entry);
                    else Directory.Delete(entry, !attributes.HasFlag(FileAttributes.ReparsePoint));
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    Log.Information("{Entry} stays in quarantine for now: {Reason}", entry, ex.Message);
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Information("The quarantine folder {Bin} couldn't be cleared: {Reason}", bin, ex.Message);
        }
    });
}

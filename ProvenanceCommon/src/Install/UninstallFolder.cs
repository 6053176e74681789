using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;
using Provenance.Common.IO;
using Provenance.Common.Security;
using Provenance.Common.Win32;

namespace Provenance.Common.Install;

/// <summary>
/// Handle on an uninstaller folder locked with Provenance's own ACL, and the check made before
/// a folder and its record are trusted as one.
/// </summary>
public sealed class UninstallFolder : IDisposable
{
    private const uint FileReadData = 0x0001;
    private const uint FileReadAttributes = 0x0080;
    private const uint ReadControl = 0x00020000;
    private const uint WriteDac = 0x00040000;
    private const uint WriteOwner = 0x00080000;
    private const uint Synchronize = 0x00100000;
    private const uint FileShareRead = 1;
    private const uint FileShareWrite = 2;
    private const uint FileShareDelete = 4;
    private const uint FileOpenIf = 3;
    private const uint BackupSemantics = 0x02000000;
    private const uint OpenReparsePoint = 0x00200000;
    private const uint OwnerSecurityInformation = 1;
    private const uint GroupSecurityInformation = 2;
    private const uint FileAttributeDirectory = 0x10;
    private const uint FileAttributeReparsePoint = 0x400;

    private readonly SafeFileHandle _root;
    private readonly SafeFileHandle _folder;

    /// <summary>
    /// Owner used in place of Administrators, for tests.
    /// </summary>
    internal static SecurityIdentifier? OwnerForTest;
    private static SecurityIdentifier Owner => OwnerForTest ?? LockedFolder.Admins;

    private UninstallFolder(SafeFileHandle root, SafeFileHandle folder)
    {
        _root = root;
        _folder = folder;
    }

    public void Dispose()
    {
        _folder.Dispose();
        _root.Dispose();
    }

    public static UninstallFolder Hold(string folder)
    {
        string path = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder));
        string parent = Path.GetDirectoryName(path)
            ?? throw new IOException(path + " has no folder above it.");
        // The parent handle stays open for the life of the returned object, and the folder is
        // opened relative to it, not by path.
        SafeFileHandle? root = FileHandles.Open(parent,
            Synchronize | FileReadAttributes | FileReadData,
            FileShareRead | FileShareWrite, BackupSemantics);
        if (root.IsInvalid)
        {
            // Taken before Dispose so nothing else can overwrite it.
            int err = Marshal.GetLastPInvokeError();
            root.Dispose();
            throw new IOException("Provenance couldn't open " + parent + ".", new Win32Exception(err));
        }
        SafeFileHandle? created = null;
        try
        {
            (created, uint status) = LockedFolder.OpenAt(root, Path.GetFileName(path),
                Synchronize | WriteOwner | WriteDac | ReadControl | FileReadAttributes | FileReadData,
                FileShareRead, FileOpenIf,
                Intended(), OwnerSecurityInformation | GroupSecurityInformation);
            // A nonzero status, shown in hex, means the open failed.
            if (status != 0)
            {
                throw new IOException($"Provenance couldn't make {path} ({status:X8}).");
            }
            // An existing folder must be a real folder owned by a trusted account.
            if (!PlainFolder(created)
                || Security(created) is not { } current || !Trusted(current.GetOwner(typeof(SecurityIdentifier))))
            {
                throw Shown.Mark(new IOException(path + " wasn't made by Provenance, so it can't hold the uninstall information. " +
                    "Delete or rename it, then try again."));
            }
            // After writing, the ACL is read back, so a write that didn't take still fails here.
            if (!IsLocked(current)
                && !(LockedFolder.Write(created!, Intended(), out int code) && Security(created) is { } check
                    && IsLocked(check)))
            {
                // When code is 0 no Win32 error was reported, and no inner exception is attached.
                throw new IOException(path + " couldn't be locked.",
                    code == 0 ? null : new Win32Exception(code));
            }
            // Nulling the locals hands both handles to the result. On any throw, the finally
            // closes them instead.
            UninstallFolder result = new(root, created!);
            created = null;
            root = null;
            return result;
        }
        finally
        {
            created?.Dispose();
            root?.Dispose();
        }
    }

    /// <summary>
    /// Makes the expected owner (Administrators, unless a test set another) the owner of a file
    /// in the uninstaller folder.
    /// </summary>
    public static void Own(string path)
    {
        FileInfo info = new(path);
        // Only the owner section is read and written, so the file's ACL is left as it is.
        FileSecurity security = info.GetAccessControl(AccessControlSections.Owner);
        security.SetOwner(Owner);
        info.SetAccessControl(security);
    }

    /// <summary>
    /// Whether the folder carries Provenance's own protection ACL (the one Hold leaves) and the
    /// record is a plain file owned by a trusted account that no one else may change.
    /// </summary>
    public static bool Protected(string folder, string record)
    {
        // Opens the link itself, so a junction at the folder path is seen as a reparse point and
        // rejected instead of followed.
        using (SafeFileHandle root = FileHandles.OpenLinkItself(folder,
            ReadControl | FileReadAttributes, FileShareRead | FileShareWrite | FileShareDelete))
        {
            if (root.IsInvalid || !PlainFolder(root) || Security(root) is not { } f || !IsLocked(f))
            {
                return false;
            }
        }
        using SafeFileHandle file = FileHandles.Open(record,
            ReadControl | FileReadAttributes,
            FileShareRead | FileShareWrite | FileShareDelete, OpenReparsePoint);
        // The record has to be a plain file, not a folder or a reparse point.
        if (file.IsInvalid || !FileHandles.TryInfo(file, out ByHandleFileInformation info)
            || (info.FileAttributes & (FileAttributeReparsePoint | FileAttributeDirectory)) != 0
            || Security(file) is not { } rs)
        {
            return false;
        }
        return RecordOk(rs);
    }

    internal static bool RecordOk(DirectorySecurity rs) =>
        Trusted(rs.GetOwner(typeof(SecurityIdentifier))) && !Weak(rs);

    /// <summary>
    /// Owned by the expected owner, Administrators or SYSTEM. Owners that can't be read as a
    /// SID don't count.
    /// </summary>
    internal static bool Trusted(IdentityReference owner) =>
        owner is SecurityIdentifier id && (id == Owner || LockedFolder.IsAdminOrSystem(id));

    /// <summary>
    /// An untrusted account is granted more than read and execute, not only on children.
    /// </summary>
    internal static bool Weak(DirectorySecurity sd)
    {
        // Inherited rules count as well as explicit ones.
        foreach (FileSystemAccessRule rule in sd.GetAccessRules(true, true, typeof(SecurityIdentifier)))
        {
            // Deny and inherit-only rules are ignored. A Users rule granting Modify makes the
            // security weak; one granting only ReadAndExecute doesn't.
            if (rule.AccessControlType == AccessControlType.Allow
                && (rule.PropagationFlags & PropagationFlags.InheritOnly) == 0 && !Trusted(rule.IdentityReference)
                && (rule.FileSystemRights & ~(FileSystemRights.ReadAndExecute | FileSystemRights.Synchronize)) != 0)
            {
                return true;
            }
        }
        return false;
    }

    internal static DirectorySecurity Intended() => LockedFolder.Intended(Owner, true);

    internal static bool IsLocked(DirectorySecurity current) => LockedFolder.IsLocked(current, Owner, true);

    private static bool PlainFolder(SafeFileHandle? h)
    {
        // Also false when the file information can't be read.
        return FileHandles.TryInfo(h!, out ByHandleFileInformation info)
            && (info.FileAttributes & FileAttributeDirectory) != 0
            && (info.FileAttributes & FileAttributeReparsePoint) == 0;
    }

    private static DirectorySecurity? Security(SafeFileHandle h) => LockedFolder.ReadSecurity(h).Security;
}

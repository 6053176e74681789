using System.Runtime.CompilerServices;
using System.Security.AccessControl;
using System.Security.Principal;
using Serilog;

namespace Provenance.Common.Security;

/// <summary>Checks that a folder and every folder above it can only be changed by
/// Administrators, SYSTEM or TrustedInstaller.</summary>
public static class PathSafety
{
    /// <summary>The rights that let a caller write into, rename, delete, re-permission or take
    /// ownership of a folder.</summary>
    const FileSystemRights WriteRights =
        FileSystemRights.CreateFiles | FileSystemRights.AppendData
        | FileSystemRights.WriteExtendedAttributes | FileSystemRights.DeleteSubdirectoriesAndFiles
        | FileSystemRights.WriteAttributes | FileSystemRights.Delete
        | FileSystemRights.ChangePermissions | FileSystemRights.TakeOwnership
        | (FileSystemRights)0x40000000 | (FileSystemRights)0x10000000; // GENERIC_WRITE | GENERIC_ALL
    /// <summary>
    /// Compared against raw ACE masks, where generic bits stay as stored.
    /// </summary>
    const int MoveRights = 0x500D0040; // GENERIC_WRITE | GENERIC_ALL | DELETE | WRITE_DAC | WRITE_OWNER | FILE_DELETE_CHILD

    /// <summary>Whether the path and everything above it are owned by trusted accounts and
    /// grant nobody else write rights; links other than a drive's root count against it.</summary>
    public static bool IsAdminOnly(string path)
    {
        // Any exception, such as access denied or a path that vanished, counts as not admin-only.
        try
        {
            var full = Path.GetFullPath(path);
            // Network, removable and UNC paths are refused before any ACL is read.
            if (!OnLocalFixedDrive(full)) return false;
            // Walks up to the drive root. GetDirectoryName of "C:\" returns null, which ends the
            // loop.
            for (var dir = full; !string.IsNullOrEmpty(dir); dir = Path.GetDirectoryName(dir))
            {
                bool exists = Directory.Exists(dir);
                // Every level must exist. Only the starting path may be a file.
                if (!exists && !File.Exists(dir)) return false;
                FileSystemInfo info = exists ? new DirectoryInfo(dir) : new FileInfo(dir);
                // A link's ACL is not the ACL of what it leads to, so links fail. Only the drive
                // root is exempt.
                if (info.Attributes.HasFlag(FileAttributes.ReparsePoint) && Path.GetPathRoot(dir) != dir) return false;
                var security = exists
                    ? (FileSystemSecurity)((DirectoryInfo)info).GetAccessControl()
                    : ((FileInfo)info).GetAccessControl();
                var owner = security.GetOwner(typeof(SecurityIdentifier)) as SecurityIdentifier;
                if (owner != null && !IsTrusted(owner)) return false;
                // Both explicit and inherited rules count.
                foreach (FileSystemAccessRule rule in security.GetAccessRules(true, true, typeof(SecurityIdentifier)))
                {
                    // Deny rules only take rights away.
                    if (rule.AccessControlType != AccessControlType.Allow) continue;
                    // Rights that only apply to what's created inside a folder, not the folder itself.
                    if ((rule.PropagationFlags & PropagationFlags.InheritOnly) != 0) continue;
                    // Rules carrying none of the write rights can't change the folder.
                    if ((rule.FileSystemRights & WriteRights) == 0) continue;
                    var sid = rule.IdentityReference as SecurityIdentifier;
                    // CREATOR OWNER's rights go to whoever creates a child, not to a standing
                    // account.
                    if (sid != null && !IsTrusted(sid) && !sid.IsWellKnown(WellKnownSidType.CreatorOwnerSid))
                        // A drive's root grants Users the right to create folders in it; only
                        // more than that on the root itself is a hazard.
                        if (Path.GetPathRoot(dir) != dir ||
                            (rule.FileSystemRights & ~(FileSystemRights.CreateDirectories | FileSystemRights.Synchronize)) != 0)
                            return false;
                }
            }
            // Every level from the path up to the drive root passed.
            return true;
        }
        catch { return false; }
    }

    /// <summary>What's wrong with the folder, worded for a window to say - the first thing
    /// found, walking up from the folder; null when nothing is.</summary>
    public static string? AdminOnlyProblem(string folder)
    {
        // Declared outside the try so the catch can name the level where reading failed.
        string path = folder;
        try
        {
            var full = Path.GetFullPath(folder);
            if (!OnLocalFixedDrive(full)) return $"{full} isn't on a fixed drive in this PC";
            for (path = full; !string.IsNullOrEmpty(path); path = Path.GetDirectoryName(path))
            {
                var info = new DirectoryInfo(path);
                // Only folders count here. A file at any level reads as missing.
                if (!info.Exists) return $"{path} isn't there";
                // The drive's own root may carry the attribute; anything else with it is a link.
                if (info.Attributes.HasFlag(FileAttributes.ReparsePoint) && Path.GetPathRoot(path) != path)
                    return $"{path} is a link";
                // Raw, so the access masks keep their real bits.
                var raw = new RawSecurityDescriptor(
                    info.GetAccessControl(AccessControlSections.Access | AccessControlSections.Owner)
                        .GetSecurityDescriptorBinaryForm(), 0);
                var owner = raw.Owner;
                // A missing owner fails here.
                if (owner is null || !IsTrusted(owner)) return $"{path} is owned by {raw.Owner?.Value ?? "nobody"}";
                var acl = raw.DiscretionaryAcl;
                // A null DACL grants everyone full access.
                if (acl is null) return $"{path} has no permissions, so anyone can do anything";
                foreach (var entry in acl)
                {
                    // Entries of other kinds are reported, not skipped, so an unreadable grant
                    // never passes.
                    if (entry is not QualifiedAce ace) return $"{path} has a permission Provenance can't read";
                    // Deny and audit entries grant nothing.
                    if (ace.AceQualifier != AceQualifier.AccessAllowed) continue;
                    if ((entry.AceFlags & AceFlags.InheritOnly) != 0) continue;
                    if (IsTrusted(ace.SecurityIdentifier) || ace.SecurityIdentifier.IsWellKnown(WellKnownSidType.CreatorOwnerSid)) continue;
                    // Names the SID string, so the window shows who holds the right.
                    if ((ace.AccessMask & MoveRights) != 0) return $"{ace.SecurityIdentifier.Value} can rename, delete or re-permission {path}";
                }
            }
            return null;
        }
        catch (Exception e) { return $"{path} couldn't be read ({e.GetType().Name})"; }
    }

    /// <summary>Whether <paramref name="path"/> is on a fixed local drive.</summary>
    public static bool OnLocalFixedDrive(string path)
    {
        // DriveInfo throws for roots it can't use. Those are treated as not fixed.
        try { return OnLocalFixedDrive(Path.GetFullPath(path), root => new DriveInfo(root).DriveType); }
        catch (Exception e) when (e is ArgumentException or IOException or NotSupportedException) { return false; }
    }

    /// <summary>The drive decision without the OS: UNC paths are refused, and only a
    /// "X:\" root whose drive type is fixed passes.</summary>
    internal static bool OnLocalFixedDrive(string fullPath, Func<string, DriveType> driveType)
    {
        // UNC and device paths such as \\server\share and \\?\ are refused before any drive
        // lookup.
        if (fullPath.StartsWith(@"\\", StringComparison.Ordinal)) return false;
        var root = Path.GetPathRoot(fullPath);
        // The root must be exactly "X:\". For example, "D:\" of type Fixed passes.
        return root is { Length: 3 } && root[1] == ':' && root[2] == '\\' && driveType(root) == DriveType.Fixed;
    }

    /// <summary>
    /// TrustedInstaller is matched by its fixed service SID string.
    /// </summary>
    internal static bool IsTrusted(SecurityIdentifier sid) =>
        LockedFolder.IsAdminOrSystem(sid) ||
        // NT SERVICE\TrustedInstaller
        sid.Value == "S-1-5-80-956008885-3418522649-1831038044-1853292631-2271478464";
}

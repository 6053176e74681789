using System.Runtime.InteropServices;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;
using Provenance.Common.Security;
using Provenance.Common.Win32;
using Serilog;

namespace Provenance.Common.Security;

/// <summary>Folders under ProgramData, locked and held open while they're walked so they
/// can't be swapped for a link.</summary>
public static class ProtectedFolders
{
    /// <summary>
    /// Serialises the one-time Ensure with test root changes, so _dir is built once.
    /// </summary>
    static readonly object Gate = new();
    static string? _dir;
    static string? _rootForTest;

    /// <summary>
    /// New files then have a trusted owner for PathSafety's checks.
    /// </summary>
    public static bool OwnNewFilesAsAdministrators() => SetTokenOwner(LockedFolder.Admins);

    /// <summary>Makes <paramref name="owner"/> the default owner of what this process creates
    /// from here on.</summary>
    internal static bool SetTokenOwner(SecurityIdentifier owner)
    {
        // TOKEN_ADJUST_DEFAULT | TOKEN_QUERY
        if (!Advapi32.OpenProcessToken((IntPtr)(-1), 0x88u, out SafeAccessTokenHandle token))
        {
            // Only logged. The token keeps its old default owner, and the caller sees false.
            Log.Warning("Could not open this process's token to set the owner of new files ({Error})",
                Marshal.GetLastPInvokeError());
            return false;
        }
        using (token)
        {
            // TOKEN_OWNER holds a pointer to a SID, so the bytes stay pinned until after the call
            // and are freed in finally.
            byte[] sidBytes = new byte[owner.BinaryLength];
            owner.GetBinaryForm(sidBytes, 0);
            var pinned = GCHandle.Alloc(sidBytes, GCHandleType.Pinned);
            try
            {
                var valuePtr = pinned.AddrOfPinnedObject();
                // The structure is that single pointer, so its size is IntPtr.Size.
                if (Advapi32.SetTokenInformation(token, (int)TokenInformationClass.TokenOwner, ref valuePtr, IntPtr.Size))
                    return true;
                Log.Warning("New files couldn't be made {Owner}'s ({Error})",
                    owner.Value, Marshal.GetLastPInvokeError());
                return false;
            }
            finally { pinned.Free(); }
        }
    }

    /// <summary>Locks the root and its quarantine folder, walks the root, then locks the
    /// channel folder and returns it.</summary>
    static string Ensure()
    {
        // A test root, when set, replaces ProgramData.
        var root = _rootForTest ?? AppPaths.ProgramData;
        var bin = Path.Combine(root, "quarantine");
        // The root stays held for the whole walk, so it can't be swapped for a link midway.
        using (var held = LockedFolder.Hold(root, true, null).Item1)
        {
            // Quarantine only needs to be locked before the walk, so its handle is released at
            // once.
            LockedFolder.Hold(bin, false, null).Item1.Dispose();
            LockedFolder.WalkHeld(held, root, false, bin);
        }
        var path = Path.Combine(root, "ipc");
        // Users get no read access to the channel folder.
        Lock(path, false, bin);
        LockedFolder.ClearLater(bin);

        return path;
    }

    /// <summary>Locks a folder and walks its contents, unless it was held already and has
    /// been walked before.</summary>
    static void Lock(string path, bool usersMayRead, string bin)
    {
        var (handle, fresh) = LockedFolder.Hold(path, usersMayRead, bin);
        using (handle)
        {
            // Walked is keyed by path. A folder already held and already walked is not walked
            // again.
            if (!fresh && LockedFolder.Walked.ContainsKey(path)) return;
            LockedFolder.WalkHeld(handle, path, true, bin);
        }
    }

    /// <summary>
    /// Built once per process, or again after SetRootForTest.
    /// </summary>
    public static string IpcDir { get { lock (Gate) return _dir ??= Ensure(); } }

    /// <summary>Points the folders at another root, for tests.</summary>
    internal static void SetRootForTest(string root)
    {
        // All three are reset under the gate, so the next IpcDir rebuilds under the new root.
        lock (Gate) { _rootForTest = root; _dir = null; LockedFolder.Walked.Clear(); }
    }

    /// <summary>Forgets which folders were walked, for tests.</summary>
    internal static void ForgetWalksForTest() => LockedFolder.Walked.Clear();

    /// <summary>
    /// Only the channel folder is ensured. The named entry is neither created nor locked.
    /// </summary>
    public static string PathFor(string name) => Path.Combine(IpcDir, name);

    /// <summary>A named folder inside the channel folder, locked the same way.</summary>
    public static string SubDir(string name)
    {
        var path = Path.Combine(IpcDir, name);
        // Quarantine sits beside the channel folder, directly under the root.
        Lock(path, false, Path.Combine(Path.GetDirectoryName(IpcDir)!, "quarantine"));

        return path;
    }

    /// <summary>A folder directly under the ProgramData root rather than in the channel
    /// folder; <paramref name="usersMayRead"/> is the one thing that varies per folder.</summary>
    public static string RootSubDir(string name, bool usersMayRead = false)
    {
        string root = Path.GetDirectoryName(IpcDir)!, path = Path.Combine(root, name);
        Lock(path, usersMayRead, Path.Combine(root, "quarantine"));

        return path;
    }
}

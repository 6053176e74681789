using Microsoft.Win32.SafeHandles;
using Provenance.Common.IO;
using Provenance.Common.Security;
using Serilog;
using System.Runtime.InteropServices;
using static Provenance.Common.IO.FileHandles;
using static Provenance.Common.Security.LockedFolder;

namespace Provenance.Common.Install;

/// <summary>Claims the folder a download works in. The candidates are <c>ffxi-download</c>, then
/// <c>ffxi-download-2</c> through <c>-9</c>, inside a chosen folder, and the first one this program can
/// hold as its own is used. Any missing folders on the way to the chosen one are made as locked folders.
/// The chosen folder stays open for as long as the work folder is in use.</summary>
public static class InstallWorkFolder
{
    // FILE_LIST_DIRECTORY | FILE_READ_ATTRIBUTES | READ_CONTROL | SYNCHRONIZE
    private const uint ListAccess = 0x00120081;
    // Read sharing only: nothing else can rename or delete the folder while it is held.
    private const uint ShareRead = 0x00000001;
    private const int ErrorSharingViolation = 32;

    /// <summary>Called with the chosen folder once it is held open. Only tests set this; it is null
    /// otherwise.</summary>
    internal static Action<string>? HeldForTest;

    /// <summary>Holds a work folder inside <paramref name="chosen"/>, or returns null when every
    /// candidate belongs to something else. <paramref name="problem"/> gives the reason a folder is
    /// refused, or null to accept it. <paramref name="ownNames"/> is passed on to
    /// <c>LockedFolder.HoldOwn</c>.</summary>
    public static WorkFolder? HoldWorkFolder(
        string chosen,
        IReadOnlyCollection<string> ownNames,
        Func<string, string?> problem)
    {
        // Full and without a trailing separator, so it compares equal to the path read back from
        // the handle.
        var target = Path.TrimEndingDirectorySeparator(Path.GetFullPath(chosen));
        var missing = new Stack<string>();
        var dir = target;
        // Climb to the nearest folder that exists, remembering the ones that have to be made.
        while (!Directory.Exists(dir))
        {
            missing.Push(dir);
            // Only a root has no parent. Reaching one that doesn't exist means the drive itself is
            // missing.
            dir = Path.GetDirectoryName(dir) ?? throw new FolderRefusedException($"{target} has no drive");
        }
        // The nearest existing folder is judged before anything is made, so a refused place gets
        // no new folders under it.
        if (problem(dir) is { } blocked) throw new FolderRefusedException(blocked);
        while (missing.TryPop(out var folder)) CreateLocked(folder, Intended(true));
        var chosenHandle = OpenLinkItself(target, ListAccess, ShareRead);
        if (chosenHandle.IsInvalid)
        {
            // A sharing violation means another program has the folder open. Say so plainly, rather
            // than giving an error code.
            var error = Marshal.GetLastPInvokeError();
            chosenHandle.Dispose();
            if (error == ErrorSharingViolation)
                throw Shown.Mark(new IOException($"Another program has {target} open. Close it, then press Try again."));
            throw new FolderRefusedException($"{target} couldn't be opened ({error})");
        }
        var opened = false;
        try
        {
            // Runs once the folder is held and before any check, so a test can change things
            // between the two.
            HeldForTest?.Invoke(target);
            var self = Look(chosenHandle);
            if (!self.Read || !self.IsDir || self.IsLink)
                throw new FolderRefusedException($"{target} is a link or not a folder");
            // The handle's own path has to be the one that was asked for.
            if (RealPath(chosenHandle) is not { } realPath
                || !string.Equals(realPath, target, StringComparison.OrdinalIgnoreCase))
                throw new FolderRefusedException($"{target} is really {RealPath(chosenHandle) ?? "somewhere it can't tell"}");
            // Checked again now that the folder is held open.
            if (problem(target) is { } changed) throw new FolderRefusedException(changed);
            foreach (var name in
                Enumerable.Range(1, 9).Select(i => i == 1 ? "ffxi-download" : $"ffxi-download-{i}"))
            {
                var parent = Path.Combine(target, name);
                var claim = HoldOwn(chosenHandle, parent, name, ownNames);
                if (claim is null)
                    // A candidate this program didn't make is left alone.
                    Log.Warning("{Folder} was not made by Provenance; it is left alone", parent);
                else
                {
                    opened = true;
                    return new WorkFolder(parent, chosenHandle, claim);
                }
            }
            // All nine candidates belonged to something else, and the finally block closes the
            // chosen folder's handle.
            return null;
        }
        finally
        {
            // Once it has been handed over, the chosen folder's handle belongs to the returned WorkFolder.
            if (!opened) chosenHandle.Dispose();
        }
    }

    /// The folder's final path as read from its handle, without a trailing separator.
    private static string? RealPath(SafeFileHandle handle) =>
        FinalPath(handle, false) is { } raw ? Path.TrimEndingDirectorySeparator(raw) : null;

    /// A folder that can't be used for the work folder, or one on the way to it.
    public sealed class FolderRefusedException(string message) : IOException(message)
    {
    }

    /// Holds the chosen folder and the claimed work folder open. Disposing it releases both.
    public sealed class WorkFolder : IDisposable
    {
        private readonly SafeFileHandle _chosen;
        private readonly SafeFileHandle _work;

        public WorkFolder(string path, SafeFileHandle chosen, SafeFileHandle work)
        {
            _chosen = chosen;
            _work = work;
            Path = path;
        }

        /// The full path of the work folder.
        public string Path { get; }

        public void Dispose()
        {
            // Released in the reverse of the order they were taken.
            _work.Dispose();
            _chosen.Dispose();
        }
    }
}

/*
 * Lets an uninstaller ask a running copy of the program to close, and lets one copy ask the others
 * to close. Listen creates a named event and registers a one-shot thread-pool wait that logs and
 * runs the given callback once the event is set. AskOthers goes through the processes named
 * "Provenance", skips its own, and sets each one's event. Both sides build the event name with
 * CloseRequestName.For from the application's base directory and a process id. So a copy is
 * reached only if it runs from the same directory and has called Listen.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32.SafeHandles;
using Provenance.Common.Security;
using Provenance.Launcher;
using Serilog;

namespace Provenance.Wpf.Services;

/// <summary>Lets the uninstaller make this copy close before it removes anything.</summary>
public static class CloseRequest
{
    /// <summary>
    /// Keeps the wrapper around the event handle referenced for as long as the thread-pool wait on
    /// it can fire.
    /// </summary>
    private static WaitHandle? _event;
    private const int AlreadyExists = 183;

    /// <summary>
    /// Wraps a raw SafeWaitHandle so it can be passed to ThreadPool.RegisterWaitForSingleObject,
    /// which takes a WaitHandle.
    /// </summary>
    private sealed class Event : WaitHandle
    {
        public Event(SafeWaitHandle handle)
        {
            SafeWaitHandle = handle;
        }
    }

    public static void Listen(Action onRequest)
    {
        try
        {
            string name = CloseRequestName.For(AppContext.BaseDirectory, Environment.ProcessId);
            using NamedObjectSecurity security = NamedObjectSecurity.ForCloseRequest();
            SafeWaitHandle handle = security.CreateEvent(name, true, out int error);
            if (handle.IsInvalid)
                throw new Win32Exception(error);
            // The create call can still return a valid handle when an object with this name
            // already exists. In that case this copy does not listen on it: the handle is released
            // and no wait is registered.
            if (error == AlreadyExists)
            {
                handle.Dispose();
                Log.Warning("{Name} already existed, so the uninstaller can't ask this copy to close", name);
                return;
            }

            _event = new Event(handle);
            // The timeout of -1 means the wait never times out. The final true means it fires at
            // most once. onRequest then runs on a thread-pool thread, not the calling thread.
            ThreadPool.RegisterWaitForSingleObject(_event, (_, _) =>
            {
                Log.Information("The uninstaller asked Provenance to close");
                onRequest();
            }, null, -1, true);
        }
        catch (Exception e)
        {
            // The only cost would be the uninstaller's "{product} is still running" over Provenance
            // that die on their own.
            Log.Warning(e, "The uninstaller's close request could not be set up");
        }
    }

    /// <summary>Asks every other running copy from this installation to close.</summary>
    public static void AskOthers()
    {
        int self = Environment.ProcessId;
        foreach (Process process in Process.GetProcessesByName("Provenance"))
        {
            // Disposes every Process from the enumeration, the skipped one included.
            using (process)
            {
                if (process.Id == self)
                    continue;
                try
                {
                    // The event name contains this copy's base directory. A copy running from
                    // another directory has no event under this name, so the open fails and that
                    // copy is passed over.
                    if (!EventWaitHandleAcl.TryOpenExisting(CloseRequestName.For(AppContext.BaseDirectory, process.Id),
                        System.Security.AccessControl.EventWaitHandleRights.Modify, out EventWaitHandle? handle))
                        continue;
                    using (handle)
                        handle.Set();
                    Log.Information("Asked Provenance ({Pid}) to close for the update", process.Id);
                }
                catch (Exception e) when (e is UnauthorizedAccessException or IOException)
                {
                    // Running as a different user or session than its installation → leave it be.
                    Log.Warning(e, "Provenance ({Pid}) couldn't be asked to close", process.Id);
                }
            }
        }
    }
}

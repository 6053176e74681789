namespace Provenance.Common.Game.Windower;

// A named mutex shared across processes on this machine, held for the whole of Windower's own
// update so that two installs don't update it at the same time.
//
// A named Mutex must be created and released on the same thread (it's a Win32 thread-affine
// object, and .NET checks this). So the whole acquire-wait-release cycle is confined to one
// dedicated thread that then blocks holding the mutex until told to let go, while the caller
// waits asynchronously for the thread to report back - either with the mutex taken, or with
// the attempt abandoned.
internal sealed class WindowerUpdateMutex : IDisposable
{
    private Thread? _thread;

    private readonly ManualResetEventSlim _release = new();

    private WindowerUpdateMutex() { }

    /// <summary>
    /// Waits up to <paramref name="wait"/> for the cross-install mutex - returns <c>null</c> if it
    /// isn't free by then, rather than blocking forever on it, and throws
    /// <see cref="OperationCanceledException"/> if cancelled.
    /// </summary>
    public static Task<WindowerUpdateMutex?> AcquireAsync(string name, TimeSpan wait, CancellationToken ct)
    {
        var hold = new WindowerUpdateMutex();
        // Continuations run elsewhere, so the awaiting caller never runs on the mutex thread. That
        // thread has to stay free to block while holding and then release the mutex.
        var ready = new TaskCompletionSource<WindowerUpdateMutex?>(
            TaskCreationOptions.RunContinuationsAsynchronously);

        hold._thread = new Thread(() =>
        {
            Mutex mutex;
            try
            {
                mutex = new Mutex(false, name);
            }
            catch (Exception ex)
            {
                // A failure to open the named mutex reaches the caller through the task.
                ready.SetException(ex);
                return;
            }

            bool owned = false;
            try
            {
                int which;
                try
                {
                    // A mutex left by a process that ended while holding it is abandoned - the
                    // wait still takes ownership of it then.
                    which = WaitHandle.WaitAny(new WaitHandle[] { mutex, ct.WaitHandle }, wait);
                }
                catch (AbandonedMutexException abandoned) when (abandoned.MutexIndex == 0)
                {
                    which = 0;
                }
                owned = which == 0;

                // When the mutex and cancellation are both signalled, WaitAny reports the lower
                // index, so taking the mutex wins over cancelling.
                if (which == 1)
                {
                    ready.SetCanceled(ct);
                    return;
                }

                if (!owned)
                {
                    // The wait timed out - there's nothing held to release.
                    ready.SetResult(null);
                    return;
                }

                // From here on cancellation no longer applies. Only Dispose lets the mutex go.
                ready.SetResult(hold);

                // Hold the mutex - and so every other install's update - until told to let go.
                hold._release.Wait();
            }
            catch (Exception ex)
            {
                // TrySet, since the result may already have been set before the failure.
                ready.TrySetException(ex);
            }
            finally
            {
                // Release only from the thread that owns it - here, before closing the handle.
                if (owned)
                {
                    mutex.ReleaseMutex();
                }

                mutex.Dispose();
            }
        })
        { IsBackground = true, Name = "Windower update mutex" };
        // As a background thread, a holder that is still waiting doesn't keep the process alive at
        // exit.
        hold._thread.Start();

        return ready.Task;
    }

    public void Dispose()
    {
        // Dispose returns after at most five seconds, whether or not the thread has let go by
        // then.
        _release.Set();
        // Gives the holding thread a moment to release the mutex.
        _thread?.Join(TimeSpan.FromSeconds(5));
    }
}

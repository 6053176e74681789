using System.Threading.Tasks;

namespace Provenance.Wpf.ViewModels.Settings;

/// <summary>
/// Serialises the work that advances a settings card's state: each queued step
/// starts only after the previous step has fully ended, so values land in the
/// order the steps were queued. A failed earlier step does not stall the steps
/// queued behind it.
/// </summary>
internal sealed class CardWork
{
    /// <summary>
    /// When true, the work step runs inline after the earlier steps finish,
    /// instead of through Task.Run.
    /// </summary>
    internal static bool InlineForTest;

    /// <summary>Tail of the queue; await Tail to run a check after earlier steps finish.</summary>
    internal Task Tail => _tail;

    /// <summary>
    /// When not null, the work step runs under this function instead of Task.Run.
    /// </summary>
    internal System.Func<System.Func<object?>, Task<object?>>? RunForTest { get; set; }

    /// <summary>
    /// Queues `work` (it returns T); when it finishes, the value is handed to
    /// `done`, still serialised. Returns a task for the step's value. The step runs
    /// only after earlier queued steps end, so a step that throws faults only its
    /// own task and does not stall the steps behind it.
    /// </summary>
    internal Task<T> Run<T>(System.Func<T> work, System.Action<T>? done = null)
    {
        // Capture the old tail before replacing it. The lambda runs synchronously up to its first
        // pending await, so with an already finished tail and InlineForTest set, work runs before
        // Run returns.
        var prev = _tail; var me = ((System.Func<Task<T>>)(async () =>
        {
            // Swallowing here keeps an earlier step's fault on its own task only.
            try { await prev; } catch { /* an earlier step's own failure */ }
            // The runner must return a boxed T; anything else faults this step at the cast.
            T r; if (RunForTest is { } o) r = (T)(await o(() => work())!);
            else if (InlineForTest) r = work();
            else r = await Task.Run(work);
            // Done runs before this step's task completes, so later steps also wait for it.
            done?.Invoke(r); return r;
        }))();
        _tail = me; return me;
    }

    private Task _tail = Task.CompletedTask;
}

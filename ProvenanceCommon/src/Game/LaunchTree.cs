namespace Provenance.Common.Game;

/// <summary>
/// Current-process membership of one launch, from toolhelp snapshots plus each member's
/// kernel creation time. A process joins only as a child of an existing member, and only
/// when its creation time lies between its parent's start and the snapshot's instant, which
/// keeps a reused PID out. A joined member holds its handle until it leaves the snapshot.
/// The root holds no handle and never expires. Not thread-safe.
/// </summary>
public sealed class LaunchTree : IDisposable
{
    /// <summary>The identity and handle OpenProcess reported for one process.</summary>
    public sealed record Opened(IDisposable Hold, DateTime? StartUtc);

    private readonly int _root;
    private readonly Func<int, Opened?> _open;
    private readonly Dictionary<int, Member> _members = [];
    /// <summary>
    /// Image names are compared ignoring case, as Windows file names are.
    /// </summary>
    private readonly HashSet<string> _unreadable = new(StringComparer.OrdinalIgnoreCase);
    private HashSet<int> _seen = [];

    private sealed record Member(DateTime Start, string ExeName, IDisposable? Hold);

    /// <param name="rootStartUtc">
    /// The launch target's creation time: a child of the root must not start before it.
    /// </param>
    public LaunchTree(int rootPid, DateTime rootStartUtc, Func<int, Opened?>? open = null)
    {
        _root = rootPid;
        _open = open ?? ProcessTree.Open;
        // The root's entry has no handle and an empty name, so the exe filter in Alive never
        // matches it.
        _members[rootPid] = new Member(rootStartUtc, "", null);
    }

    /// <summary>Takes one toolhelp snapshot and applies it.</summary>
    public void Update()
    {
        // Reading the clock first gives a bound no process in the snapshot can have been created
        // after. The overload explains why.
        var now = DateTime.UtcNow; // read before taking the snapshot
        Update(ProcessTree.Snapshot(), now);
    }

    /// <summary>
    /// Applies a snapshot taken at <paramref name="takenAtUtc"/>. The caller reads the clock
    /// before the snapshot and passes that instant, because a process created during the
    /// snapshot could report a creation time later than a clock read after it returns and
    /// be rejected as reused.
    /// </summary>
    public void Update(IReadOnlyList<ProcessTree.Entry> snapshot, DateTime takenAtUtc)
    {
        // Replaced on every update, so Alive and AnyAlive only ever reflect the latest snapshot.
        _seen = snapshot.Select(e => e.Pid).ToHashSet();
        // Iterate to a fixpoint: a snapshot need not be topological, so a child can precede
        // its parent. Each extra pass adds children of the members joined in the one before.
        for (var changed = true; changed;)
        {
            changed = false;
            // Each pass either adds a member or ends the loop, so the loop runs at most one pass
            // more than the number of entries.
            foreach (var p in snapshot)
                if (!_members.ContainsKey(p.Pid) && p.ParentPid != p.Pid && _members.TryGetValue(p.ParentPid, out var parent))
                {
                    // Only a process whose parent is already a member is opened. A process that
                    // has already joined is never opened again.
                    var opened = _open(p.Pid);
                    if (opened is not { Hold: not null, StartUtc: { } start })
                    {
                        // Opened without a usable handle or start time: its image name is
                        // remembered as unreadable
                        if (opened is not null) _unreadable.Add(p.ExeName);
                        // Any handle that was returned is still released, even when the process
                        // cannot join.
                        opened?.Hold?.Dispose();
                    }
                    else if (start < parent.Start || start > takenAtUtc)
                        opened.Hold!.Dispose();
                    else
                    {
                        _members[p.Pid] = new Member(start, p.ExeName, opened.Hold);
                        changed = true;
                    }
                }
        }

        // A member gone from the snapshot that parents none of its entries drops out
        // and releases its handle.
        var parents = snapshot.Select(e => e.ParentPid).ToHashSet();
        // ToList takes a copy because removing from the dictionary while enumerating it would
        // throw. The root is never removed. A member that still names a live entry as its child
        // stays, so that entry can still join through it.
        foreach (var pid in _members.Keys.Where(pid => pid != _root && !_seen.Contains(pid) && !parents.Contains(pid)).ToList())
        {
            _members[pid].Hold?.Dispose();
            _members.Remove(pid);
        }
    }

    /// <summary>Members currently alive (this snapshot only), excluding the root.</summary>
    public List<(int Pid, DateTime Start)> Alive(string? exeName = null) =>
        _members.Where(m => m.Key != _root && _seen.Contains(m.Key)
                            && (exeName is null || m.Value.ExeName.Equals(exeName, StringComparison.OrdinalIgnoreCase)))
                .Select(m => (m.Key, m.Value.Start)).ToList();

    /// <summary>True while any member other than the root is in the current snapshot.</summary>
    public bool AnyAlive => _members.Keys.Any(pid => pid != _root && _seen.Contains(pid));

    /// <summary>A child of the launch whose image could not be identified, by file name.</summary>
    public bool Unreadable(string exeName) => _unreadable.Contains(exeName);

    public void Dispose()
    {
        // Every remaining handle is released, including those of members that are still alive.
        foreach (var m in _members.Values)
            m.Hold?.Dispose();
        _members.Clear();
    }
}

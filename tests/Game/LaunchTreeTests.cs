using Provenance.Common.Game;

namespace Provenance.Tests.Game;

public class LaunchTreeTests
{
    private static readonly DateTime Started = new(2026, 6, 1, 12, 0, 0, DateTimeKind.Utc);

    private sealed class Handle : IDisposable
    {
        public bool Closed;
        public void Dispose() => Closed = true;
    }

    [Fact]
    public void OnlyProcessesStartedUnderTheLaunchJoinItAndLeaveWhenTheyAreGone()
    {
        var handles = new Dictionary<int, Handle>();
        var starts = new Dictionary<int, DateTime?>
        {
            [200] = Started.AddSeconds(1), [300] = Started.AddSeconds(2), [400] = Started.AddSeconds(-5), [600] = null,
        };
        LaunchTree.Opened? Open(int pid) => pid == 600 ? new(null!, null)
            : starts.TryGetValue(pid, out var start) ? new(handles[pid] = new Handle(), start) : null;
        using var tree = new LaunchTree(100, Started, Open);

        tree.Update([new(300, 200, "pol.exe"), new(200, 100, "Windower.exe"), new(400, 100, "old.exe"),
            new(500, 999, "other.exe"), new(600, 100, "guard.exe")], Started.AddSeconds(10));

        Assert.Equal([(300, Started.AddSeconds(2))], tree.Alive("POL.EXE"));
        Assert.Equal([200, 300], tree.Alive().Select(m => m.Pid).Order());
        Assert.True(handles[400].Closed);
        Assert.True(tree.Unreadable("guard.exe"));
        Assert.True(tree.AnyAlive);

        // Windower has gone, but what it started keeps it in the tree.
        tree.Update([new(300, 200, "pol.exe")], Started.AddSeconds(20));
        Assert.False(handles[200].Closed);
        Assert.Equal([300], tree.Alive().Select(m => m.Pid));

        tree.Update([], Started.AddSeconds(30));
        Assert.True(handles[200].Closed && handles[300].Closed);
        Assert.False(tree.AnyAlive);
    }
}

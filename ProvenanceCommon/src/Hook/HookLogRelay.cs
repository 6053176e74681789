using System.Text;
using System.Text.RegularExpressions;
using Provenance.Common.Game;
using Provenance.Common.IO;
using Serilog;

namespace Provenance.Common.Hook;

/// <summary>What the hook said reaches the app log under the pid that printed it, so a report has one file to take.</summary>
/// <remarks>
/// <para>The hook's files are raw Latin-1; characters outside printable ASCII are replaced before a line is copied, and a truncated log starts over from its head.</para>
/// <para>Names a report would carry are masked in the copies only; the hook's own log stays as it was written.</para>
/// </remarks>
public static partial class HookLogRelay
{
    internal const string Marker = "relayed";
    private const int MaxRead = 1 << 22;

    private static readonly TimeSpan TooOld = TimeSpan.FromDays(2);
    private static readonly object Reading = new();

    /// <summary>Replaces names a report would carry with <c>&lt;hidden&gt;</c>: quoted values, a friend search's text, chat room names and a launcher's path.</summary>
    internal static string Mask(string line)
    {
        int at = line.IndexOf("] ", StringComparison.Ordinal);
        ReadOnlySpan<char> message = line.AsSpan(at < 0 ? 0 : at + 2);
        if (message.StartsWith("pol_hook: cwd ", StringComparison.Ordinal)
            || message.StartsWith("pol_hook: SetCurrentDirectory", StringComparison.Ordinal)
            || message.StartsWith("viewer_init:", StringComparison.Ordinal))
            return line;
        bool search = message.StartsWith("friends: search ", StringComparison.Ordinal);
        line = Quoted().Replace(line, "'<hidden>'");
        if (search)
            line = DoubleQuoted().Replace(line, "\"<hidden>\"");
        line = ChatRoom().Replace(line, "$1<hidden>$2");
        return Launch().Replace(line, "$1<hidden>$2");
    }

    [GeneratedRegex("(?<=[ =])'.*'(?=[ ,)]|$)")]
    private static partial Regex Quoted();

    [GeneratedRegex("\".*\"")]
    private static partial Regex DoubleQuoted();

    [GeneratedRegex("(chat rooms: (?:creating|entering|leaving) ).*?( \\(password\\))?$")]
    private static partial Regex ChatRoom();

    [GeneratedRegex("(pol_hook: Windower/Ashita launch )\\S+( \\(pid file written\\))")]
    private static partial Regex Launch();

    /// <summary>Copies the lines the hook logged for <paramref name="pid"/> since the last copy.</summary>
    /// <param name="write">what to do with each line: the app log by default</param>
    public static int RelayNew(string dir, int pid, Action<int, string>? write = null)
    {
        lock (Reading)
        {
            var (d, n, w) = (dir, pid, write ?? ToAppLog);
            return CopyNew(d, n, w);
        }
    }

    private static void ToAppLog(int pid, string line) => Serilog.Log.Debug("pol_hook {Pid}: {Line:l}", pid, line);

    private static int CopyNew(string dir, int pid, Action<int, string> write)
    {
        try
        {
            string log = HookFiles.PathIn(dir, pid, "log"), mark = HookFiles.PathIn(dir, pid, Marker);
            if (!File.Exists(log)) return 0;
            using var fs = new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
            long at = ReadMark(mark);
            if (at > fs.Length) at = 0;                       // the hook truncated its log
            fs.Seek(at, SeekOrigin.Begin);
            var buf = new byte[(int)Math.Min(fs.Length - at, MaxRead)];
            int n = fs.ReadAtLeast(buf, buf.Length, throwOnEndOfStream: false);
            if (n == 0) return 0;
            int last = Array.LastIndexOf(buf, (byte)'\n', n - 1) + 1;
            if (last == 0)
            {
                if (n == MaxRead) WriteMark(mark, at + n);    // a line longer than one read: skip past it
                return 0;
            }
            int lines = 0;
            foreach (string raw in Encoding.Latin1.GetString(buf, 0, last).Split('\n'))
            {
                string line = Printable(raw.TrimEnd('\r'));
                if (line.Length == 0) continue;
                write(pid, Mask(line));
                lines++;
            }
            WriteMark(mark, at + last);
            return lines;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return 0;                                         // the log or mark could not be read
        }
    }
    
    /// <param name="lastWriteUtc">the log file's own last write</param>
    public static bool StillWriting(int pid, DateTime lastWriteUtc) =>
        ProcessStamp.Of(pid) is { } now && now.IsRunning() && now.StartUtc <= lastWriteUtc;

    /// <summary>Copies what is left in the logs of processes that have ended.</summary>
    /// <returns>the lines copied across</returns>
    /// <param name="stillWriting">told each pid and its log's last write; a pid still writing is left alone</param>
    public static int CatchUp(string dir, Func<int, DateTime, bool> stillWriting, Action<int, string>? write = null)
    {
        int copied = 0;
        try
        {
            foreach (string file in Directory.GetFiles(dir, "pol_hook.*.log"))
            {
                if (!HookFiles.TryParse(Path.GetFileName(file), out int pid, out string name) || name != "log") continue;
                var info = new FileInfo(file);
                if (stillWriting(pid, info.LastWriteTimeUtc)) continue;
                string mark = HookFiles.PathIn(dir, pid, Marker);
                if (DateTime.UtcNow - info.LastWriteTimeUtc > TooOld)            // too old to copy: mark it as copied
                    WriteMark(mark, info.Length);
                else if (ReadMark(mark) != info.Length)                          // something written since the last relay
                {
                    Serilog.Log.Debug("The hook lines that follow are from pol.exe {Pid}, which ended earlier (its log was last written {When:yyyy-MM-dd HH:mm:ss})", pid, info.LastWriteTime);
                    copied += RelayNew(dir, pid, write);
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // the folder could not be read: nothing copied
        }
        return copied;
    }

    /// <summary>Copies the hook log of <paramref name="pid"/> every <paramref name="every"/> until the process ends or the result is disposed.</summary>
    /// <returns>to stop following; disposing it waits out a copy in progress</returns>
    public static IDisposable Follow(string dir, int pid, Func<bool> stillRunning, TimeSpan every, Action<int, string>? write = null)
    {
        var stop = new CancellationTokenSource();
        Task.Run(async () =>
        {
            try
            {
                write ??= ToAppLog;
                while (!stop.IsCancellationRequested)
                {
                    bool running = stillRunning();
                    lock (Reading) if (!stop.IsCancellationRequested) CopyNew(dir, pid, write);
                    if (!running) break;       // the pass above carried the last words across first
                    await Task.Delay(every, stop.Token);
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) { Serilog.Log.Debug(ex, "Stopped following the hook log of pol.exe {Pid}", pid); }
        });
        return new Following(stop);
    }

    private static long ReadMark(string mark)
    {
        try
        {
            return File.Exists(mark) && long.TryParse(File.ReadAllText(mark).Trim(), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out long at) ? at : 0;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return 0; }
    }

    private static void WriteMark(string mark, long at) =>
        File.WriteAllText(mark, at.ToString(System.Globalization.CultureInfo.InvariantCulture));

    /// <summary>The line with every character outside printable ASCII replaced by <c>?</c>.</summary>
    private static string Printable(string line)
    {
        if (line.All(static c => c >= ' ' && c <= '~'))
            return line;
        return string.Create(line.Length, line, static (to, from) =>
        {
            for (int i = 0; i < to.Length; i++)
                to[i] = from[i] >= ' ' && from[i] <= '~' ? from[i] : '?';
        });
    }

    private sealed class Following(CancellationTokenSource stop) : IDisposable
    {
        public void Dispose()
        {
            stop.Cancel();
            lock (Reading) { }
        }
    }
}

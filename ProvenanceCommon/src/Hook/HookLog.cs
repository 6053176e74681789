using System.Text;
using System.Text.RegularExpressions;
using Provenance.Common.IO;

namespace Provenance.Common.Hook;

/// <summary>A hook's log, followed by appended bytes and taken apart into the events it reports.</summary>
/// <remarks>
/// A line belongs to the caller once it has been read whole; one still being written waits in a pending buffer. When the log gets shorter than what was already read, reading starts over.
/// </remarks>
public sealed class HookLog(string path, long offset = 0)
{
    public string Path { get; } = path;

    private long _offset = offset;
    private readonly StringBuilder _pending = new();

    /// <summary>Follows the log from the start of the current run, or from the beginning when the log cannot be read.</summary>
    public static HookLog OfThisRun(string path)
    {
        long from = 0;
        try
        {
            if (File.Exists(path))
                from = ThisRun(path).Offset;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
        return new HookLog(path, from);
    }

    /// <summary>Reads the lines that appeared since the position given, and moves the position on past them.</summary>
    public List<string> ReadNewLines()
    {
        var lines = new List<string>();
        if (!File.Exists(Path)) return lines;
        try
        {
            using FileStream fs = SharedFile.OpenRead(Path, 4096, FileOptions.None);
            if (fs.Length < _offset) { _offset = 0; _pending.Clear(); }      // truncated: start over
            fs.Seek(_offset, SeekOrigin.Begin);
            var buf = new byte[fs.Length - _offset];
            int n = fs.Read(buf, 0, buf.Length);
            _offset += n;
            _pending.Append(Encoding.Latin1.GetString(buf, 0, n));
        }
        catch (IOException)
        {
            return lines;
        }
        string text = _pending.ToString();
        int end = text.LastIndexOf('\n');
        if (end < 0) return lines;
        lines.AddRange(text[..end].Split('\n').Select(static l => l.TrimEnd('\r')));
        _pending.Clear();
        _pending.Append(text[(end + 1)..]);
        return lines;
    }

    /// <summary>Like <see cref="ReadNewLines"/>, and an unfinished last line is returned too.</summary>
    public List<string> ReadRemainingLines()
    {
        List<string> lines = ReadNewLines();
        if (_pending.Length > 0)
            lines.Add(_pending.ToString().TrimEnd('\r'));
        _pending.Clear();
        return lines;
    }

    /// <returns>the log from the line holding its newest "highest user address" marker, or the whole log when there is none, and where that part starts</returns>
    private static (string Text, long Offset) ThisRun(string path)
    {
        using FileStream fs = SharedFile.OpenRead(path, 4096, FileOptions.None);
        using var reader = new StreamReader(fs, Encoding.Latin1, false);
        string text = reader.ReadToEnd();
        int marker = text.LastIndexOf("pol_hook: highest user address", StringComparison.Ordinal);
        int start = marker <= 0 ? 0 : text.LastIndexOf('\n', marker - 1) + 1;
        return (text[start..], start);
    }

    public static List<HookEvent> EventsOfThisRun(string path) =>
        ThisRun(path).Text.Split('\n').Select(Parse).OfType<HookEvent>().ToList();

    public static bool PrestartReadyInThisRun(string path) =>
        ThisRun(path).Text.Contains("prestart: ready", StringComparison.Ordinal);

    /// <summary>The event one log line reports, or <c>null</c> for a line that reports none.</summary>
    public static HookEvent? Parse(string line)
    {
        static bool Has(string p, string text) => p.Contains(text, StringComparison.Ordinal);

        if (Has(line, "viewer_init: lang="))
            return new ViewerStarted(line, Number(Language.Match(line)));
        if (Has(line, "login: logging in"))
            return new RealAuthStarted(line);
        if (Number(AuthState.Match(line)) is { } state)
            return new AuthStateChanged(line, state);
        if (Has(line, "login: logged in"))
            return new AuthSucceeded(line);
        if (ProfileDone.IsMatch(line))
            return new ListLoaded(line);
        Match ids = ContentIds.Match(line);
        if (ids.Success && int.TryParse(ids.Groups[1].Value, out int valid) && int.TryParse(ids.Groups[2].Value, out int ffxi))
            return new ContentIdsCounted(line, valid, ffxi);
        if (Has(line, "hold: PlayOnline session held"))
            return new SessionHeld(line);
        if (Has(line, "login: stop requested"))
            return new StopRequested(line);
        if (Has(line, "login: saved details unreadable"))
            return new DetailsUnreadable(line);
        if (Has(line, "login: refused"))
            return new AuthRefused(line, Number(Reason.Match(line)));
        if (Has(line, "login: account turned away: "))
            return new AccountBlocked(line, Blocked.Match(line).Groups[1].Value);
        if (Has(line, "login: couldn't load "))
            return new ListLoadFailed(line, LoadFailed.Match(line).Groups[1].Value);
        if (Has(line, "no PlayOnline handle"))
            return new NoHandle(line);
        if (Has(line, "handle name rejected") || Has(line, "handle claim failed") || Has(line, "handle save failed"))
            return new HandleRefused(line);
        if (Has(line, "hold: no logged-in session"))
            return new NoSession(line);
        if (Has(line, "login: waiting for handle name"))
            return new HandleWanted(line);
        if (Has(line, "hold: Play signalled"))
            return new PlayStarted(line);
        if (Has(line, "hold: Play entry unreadable"))
            return new PlayUnreadable(line);
        if (Has(line, "hold: Play refused:"))
            return new PlayRefused(line);
        if (Has(line, "prestart: ready"))
            return new PrestartReady(line);
        if (Has(line, "crash: "))
            return new Crashed(line);
        return null;
    }

    /// <summary>The pid of the pol.exe the watcher reports running, if it reports one.</summary>
    public static int? StartedPid(string watcherOutput) => Number(WatcherPid.Match(watcherOutput));

    public static bool Attached(string watcherOutput) =>
        watcherOutput.Contains("attached to pol.exe", StringComparison.Ordinal);

    private static int? Number(Match match) =>
        match.Success && int.TryParse(match.Groups[1].Value, out int n) ? n : null;

    private static readonly Regex Language = new(Regex.Escape("viewer_init: lang=") + @"(\d+)", RegexOptions.Compiled);
    private static readonly Regex AuthState = new(Regex.Escape("login: state=") + @"(\d+)", RegexOptions.Compiled);
    private static readonly Regex ProfileDone = new(Regex.Escape("profile: ") + @"(\w+) -> (-?\d+)", RegexOptions.Compiled);
    private static readonly Regex ContentIds = new(Regex.Escape("content ids: ") + @"(\d+) valid, (\d+) FFXI", RegexOptions.Compiled);
    private static readonly Regex Reason = new(Regex.Escape("reason=") + @"(-?\d+)", RegexOptions.Compiled);
    private static readonly Regex Blocked = new(Regex.Escape("login: account turned away: ") + @"(\S+)", RegexOptions.Compiled);
    private static readonly Regex LoadFailed = new(Regex.Escape("login: couldn't load ") + @"(\w+)", RegexOptions.Compiled);
    private static readonly Regex WatcherPid = new(Regex.Escape("pol.exe running (pid ") + @"(\d+)\)", RegexOptions.Compiled);
}

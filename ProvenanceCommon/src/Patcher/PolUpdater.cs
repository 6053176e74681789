using System.Collections.Concurrent;
using System.Net;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Text.RegularExpressions;
using Provenance.Common.PolFormat;
using Provenance.Common.Progress;

namespace Provenance.Common.Patcher;

/// <summary>Leaves a product's game files at the version PlayOnline's server names. It tells the
/// server what it has, fetches only the files that changed, applies them, and records the new
/// version.</summary>
public sealed class PolUpdater(PatchProduct product, Func<string, bool>? only = null, int connections = PolUpdater.DefaultConnections)
{
    /// <summary>Parallel connections to the update server by default.</summary>
    public const int DefaultConnections = 4;

    public PatchProduct Product { get; } = product;

    /// <summary>A millisecond clock, used to keep idle connections alive.</summary>
    internal Func<long> Clock { get; init; } = () => Environment.TickCount64;

    /// <summary>How the update server is reached.</summary>
    internal IPatchConnector Connector { get; init; } = DirectPatchConnector.Instance;

    /// <summary>All paths below are relative; the product defines the base folder.</summary>
    private string Dir => Product.Folder;

    /// <summary>When set, the engine counts as current when it differs from the server's build only
    /// by the 4 GB flag (/LARGEADDRESSAWARE), so that change is left in place.</summary>
    public bool KeepLargeAddressAware { get; init; }

    // All local paths go through here: a file name from the server list must never be able to reach
    // above the game folder.
    internal string Local(string name) =>
        Provenance.Common.Security.PathInside.Resolve(Dir, name)
        ?? throw new InvalidDataException($"The {Product.Name} file list names an unsafe path: {name}");

    /// <summary>A version check against the version line on disk.</summary>
    public VersionCheck Check(CancellationToken ct) => Check(Provenance.Common.PolFormat.PatchVer.Read(Product), ct);

    /// <summary>A check against a version line known already — what's on disk, from
    /// <see cref="Provenance.Common.PolFormat.PatchVer.Read"/>.</summary>
    public VersionCheck Check(string local, CancellationToken ct)
    {
        Product.CheckStream();
        var session = new PatchSession(Product, Connector, "update server", null);
        var connection = session.Connect(ct);
        var link = connection.Link;
        var updateServer = new IPEndPoint(connection.Address, Product.Port);
        try
        {
            PatchProtocol.VersionReply reply = session.AskVersion(link, local, ct);
            var decision = session.Screen(reply, connection.Address);
            // A redirect names the server the files are then downloaded from.
            if (decision == RedirectDecision.Reconnect &&
                session.Follow(reply, link, ct) is { } redirected) { link = redirected.Link; updateServer = new IPEndPoint(redirected.Address, Product.Port); }
            if (reply.Server.Length == 0) throw new InvalidDataException("PlayOnline's update server sent no version.");
            return new(local, reply.Server, updateServer);
        }
        finally { link.Dispose(); }
    }

    /// <summary>Whether the server's version line differs from what's on disk.</summary>
    public bool NeedsUpdate(CancellationToken ct) => !Check(ct).UpToDate;

    /// <summary>Fetches and applies whatever this product's version still owes: reads the server's
    /// file list, checks each file, downloads whole files or chains of update steps, moves them into
    /// place and records the new version. Files marked for the viewer are queued for it to replace.</summary>
    public PatchResult Run(
        IProgress<PatchProgress>? progress, CancellationToken ct,
        Action? beforeChange = null, VersionCheck? check = null)
    {
        if (check is null)
        {
            progress?.Report(new PatchProgress(PatchPhase.Check, $"Checking for {Product.Name} updates...", -1d));
            check = Check(ct);
        }
        else Product.CheckStream();
        var (local, server, _) = check;
        // An up-to-date check returns before beforeChange runs or any file is touched.
        if (check.UpToDate) return PatchResult.UpToDate;
        var version = check.Endpoint ?? throw new InvalidOperationException(
            $"The {Product.Name} version check didn't come from PlayOnline, so there's nowhere to download from.");

        // Runs only once an update is known to be owed, and before any file is changed.
        beforeChange?.Invoke();
        var session = new PatchSession(Product, Connector, "update server", version.Address);
        var link = session.Connect(ct).Link;
        try
        {
            progress?.Report(new PatchProgress(PatchPhase.Manifest, $"Getting the list of {Product.Name} files...", -1d));
            var manifest = FetchManifest(session, link, ct);
            // Files left out by the filter are neither scanned, downloaded nor promoted.
            if (only is not null) manifest = manifest.Where(f => only(f.Name)).ToList();

            var decisions = Scan(manifest, true, local, progress, ct);
            var owed = Enumerable.Range(0, manifest.Count)
                .Where(i => decisions[i].Kind is Kind.Direct or Kind.Indirect)
                .ToList();
            var files = owed.Select(i => manifest[i]).ToList();
            // Written even when empty, so no stale list of owed files is left behind.
            WriteText("patch2.cfg", PatchFileList.Write(files));

            // Nothing owed and no staged copy waiting, so the version is recorded without touching
            // any file.
            if (files.Count == 0 && !decisions.Any(d => d.Kind == Kind.Current && d.FromTmp2))
            {
                Provenance.Common.PolFormat.PatchVer.Write(Product, server);
                return PatchResult.UpToDate;
            }

            // The link used for the file list is closed here; each download worker opens its own
            // connection.
            link.Dispose();
            if (files.Count > 0)
            {
                var bytes = owed.Sum(i => decisions[i].Bytes);
                // Owed download bytes plus every owed file's final length plus a 64 MB margin. For
                // example, 100 MB to download for files totalling 300 MB needs 464 MB.
                var needed = bytes + files.Sum(f => (long)f.Last.Sig.Length) + 64L * 1024 * 1024;
                // When free space can't be read, the check is skipped.
                if (FreeSpace() is long free && free < needed)
                    throw Shown.Mark(new IOException(
                        $"The {Product.Name} update needs about {ByteText.Mb(needed, "N0")} MB of free space on the drive, but there's only {ByteText.Mb(free, "N0")} MB free. Free up some space, then try again."));
                Download(session, owed.Select(i => (manifest[i], decisions[i].Bytes)).ToList(), local, bytes, progress, ct);
            }

            progress?.Report(new PatchProgress(PatchPhase.Apply, $"Updating {Product.Name}...", -1d));
            return Apply(manifest, local, server);
        }
        finally
        {
            link?.Dispose();
        }
    }

    /// <summary>Free space on the drive the product's folder is on, or null when it can't be read.</summary>
    private long? FreeSpace()
    {
        try
        {
            return new DriveInfo(Path.GetPathRoot(Path.GetFullPath(Dir))!).AvailableFreeSpace;
        }
        catch (Exception e) when (e is ArgumentException or IOException)
        {
            return null;
        }
    }

    /// <summary>Whether a host is pol.com itself or one of its names — decides whether a
    /// redirect is followed or refused.</summary>
    public static bool IsPolHost(string? host) =>
        !string.IsNullOrEmpty(host) && host.Any(char.IsWhiteSpace) == false &&
        !IPAddress.TryParse(host, out _) &&
        (host.Equals("pol.com", StringComparison.OrdinalIgnoreCase) ||
         host.EndsWith(".pol.com", StringComparison.OrdinalIgnoreCase) && host.Length > ".pol.com".Length);

    /// <summary>What to do with a redirect the server sends.</summary>
    public enum RedirectDecision { None, Reconnect, Refuse }

    /// <summary>Whether the connection continues where it is, begins again at `_s1=`, or stops.</summary>
    public static RedirectDecision DecideRedirect(string? s1, IPAddress current) =>
        string.IsNullOrEmpty(s1) ? RedirectDecision.None :
        s1 == current.ToString() || IsPolHost(s1) ? RedirectDecision.Reconnect :
        RedirectDecision.Refuse;

    // The file list arrives compressed: it is saved, unpacked beside patch.cfg and moved into place,
    // and the previous run's list of owed files is dropped.
    private List<PatchFile> FetchManifest(PatchSession session, PatchServerLink link, CancellationToken ct)
    {
        var packed = session.FileList(link, ct);
        var tmp1 = Path.Combine(Dir, "patch.cfg.tmp1");
        var tmp2 = Path.Combine(Dir, "patch.cfg.tmp2");
        // The packed list is written to disk, then unpacked with a 256 MB cap on its output.
        File.WriteAllBytes(tmp1, packed.ToArray());
        using (var input = File.OpenRead(tmp1))
        using (var output = new FileStream(tmp2, FileMode.Create, FileAccess.Write))
            PatchSession.UnpackFileList(input, output, ct, 256L * 1024 * 1024);
        File.Delete(tmp1);
        // patch.cfg is replaced only after unpacking has finished.
        Replace(tmp2, Path.Combine(Dir, "patch.cfg"));
        Provenance.Common.IO.AtomicFile.DeleteReadOnly(Path.Combine(Dir, "patch2.cfg"));
        return PatchFileList.Parse(File.ReadAllText(Path.Combine(Dir, "patch.cfg"), Encoding.Latin1), Product.TagFilter);
    }

    private Decision[] Scan(List<PatchFile> files, bool manifestScan, string local, IProgress<PatchProgress>? progress, CancellationToken ct)
    {
        var result = new Decision[files.Count];
        int done = 0;
        try
        {
            // At least two scan threads, even on a single-core machine.
            var options = new ParallelOptions { CancellationToken = ct, MaxDegreeOfParallelism = Math.Max(2, Environment.ProcessorCount / 2) };
            Parallel.For(0, files.Count, options, i =>
            {
                result[i] = Decide(files[i], manifestScan, local, ct);
                var n = Interlocked.Increment(ref done);
                // Progress is reported every 64 files and once at the last.
                if (n % 64 == 0 || n == files.Count)
                    progress?.Report(new PatchProgress(PatchPhase.Scan,
                        $"Checking {Product.Name} files: {n:N0} of {files.Count:N0}", (double)n / files.Count));
            });
        }
        catch (AggregateException e) when (e.Flatten().InnerExceptions.Count > 0)
        {
            // The first inner exception is rethrown with its own stack, so callers see the file's
            // error rather than an AggregateException.
            ExceptionDispatchInfo.Capture(e.Flatten().InnerExceptions[0]).Throw();
        }
        return result;
    }

    // A staged copy (.tmp2) is checked before the installed file; one that matches no line of the
    // file's history is removed and the installed file is checked instead.
    private Decision Decide(PatchFile f, bool manifestScan, string local, CancellationToken ct)
    {
        // On the manifest scan, a file whose last stamp is no newer than the local version counts
        // as applied and isn't hashed. The download pass passes false, so every queued file is
        // hashed again.
        if (manifestScan && local.Length > 0 && PolVersion.Value(f.Last.Stamp) <= PolVersion.Value(local))
            return new Decision(Kind.Skip, 0, 0, false);

        var dest = Local(f.Name);
        var tmp2 = dest + ".tmp2";
        while (true)
        {
            var staged = File.Exists(tmp2);
            if (!staged && !File.Exists(dest))
                return f.Attribute != BlockAttribute.Option ? DirectOf(f) : new Decision(Kind.Skip, 0, 0, false);

            var sig = FileSig.Of(staged ? tmp2 : dest, ct);
            var at = -1;
            // Searched newest first, so if a signature appears twice in the history the later line
            // wins and fewer steps are owed.
            for (int i = f.Lines.Count - 1; i >= 0; i--)
            {
                if (f.Lines[i].Sig == sig) { at = i; break; }
            }
            // Matching the last line means current. FromTmp2 records that a staged copy is still
            // waiting to be moved into place, which stops Run from returning early.
            if (at == f.Lines.Count - 1) return new Decision(Kind.Current, 0, 0, staged);
            if (at >= 0)
            {
                long bytes = 0;
                for (int i = at + 1; i < f.Lines.Count; i++)
                {
                    // A step with no update path or a zero length breaks the chain; bytes goes
                    // back to 0, which selects the whole file below.
                    if (f.Lines[i].OlcPath is null || f.Lines[i].OlcLen == 0) { bytes = 0; break; }
                    bytes += f.Lines[i].OlcLen;
                }
                // The chain is used only when a local version is known and its steps total less
                // than the whole file. For example, steps of 3 MB and 4 MB against a 5 MB whole
                // file total 7 MB, so the whole file is fetched.
                return bytes == 0 || local.Length == 0 || f.Last.SlcLen <= bytes
                    ? DirectOf(f)
                    : new Decision(Kind.Indirect, at + 1, bytes, staged);
            }
            // An installed file matching no line ends the loop. A staged copy matching none is
            // deleted, and the loop runs again on the installed file.
            if (!staged) break;
            Provenance.Common.IO.AtomicFile.DeleteReadOnly(tmp2);
        }

        if (KeepLargeAddressAware && f.Name.Equals(Provenance.Common.Install.GameProduct.Viewer.KeyFile, StringComparison.OrdinalIgnoreCase))
        {
            // Hashes the engine as it would be without the 4 GB flag; a match with the server's
            // last signature leaves the flagged file in place.
            var unpatched = Provenance.Common.Game.LargeAddressAware.Unpatched(dest);
            if (unpatched is not null && FileSig.Of(new MemoryStream(unpatched), ct) == f.Last.Sig)
                return new Decision(Kind.Current, 0, 0, false);
        }
        return DirectOf(f);
    }

    private static Decision DirectOf(PatchFile f) => new(Kind.Direct, 0, f.Last.SlcLen, false);

    // The largest downloads start first.
    private void Download(PatchSession session, List<(PatchFile File, long Bytes)> work, string local, long total,
        IProgress<PatchProgress>? progress, CancellationToken ct)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (f, _) in work)
        {
            var path = Local(f.Name);
            // Paths ending in .tmp or .tmp plus one digit are the names used for staging, so such
            // an entry or a repeated path would overwrite another file's staged copy.
            if (Regex.IsMatch(path, @"\.tmp\d?$", RegexOptions.IgnoreCase) || !seen.Add(path))
                throw new InvalidDataException($"The {Product.Name} file list names {f.Name} twice or as a temporary file.");
        }

        var workers = new DownloadWorkers(session, connections, Product.Name, total, progress,
            (link, f, moved, kept, token) => FetchOne(session, link, f, local, moved, kept, token));
        // Largest first, so the longest transfers don't start last.
        workers.Run(work.OrderByDescending(w => w.Bytes).Select(w => w.File), ct);
    }

    private void FetchOne(PatchSession session, PatchServerLink link, PatchFile f, string local,
        Action<long> moved, Action kept, CancellationToken ct)
    {
        session.KeepAliveIfIdle(link, Clock(), ct);
        // Decided again at fetch time, without the stamp skip, so a staged .tmp2 left by an
        // earlier attempt lets a retry continue from its last verified step.
        var decision = Decide(f, false, local, ct);
        if (decision.Kind == Kind.Direct) Direct(session, link, f, moved, ct);
        else if (decision.Kind == Kind.Indirect) Indirect(session, link, f, decision.From, decision.FromTmp2, moved, kept, ct);
    }

    private static byte Fetch(PatchSession session, PatchServerLink link, string path, long size, string tmp,
        bool typeByte, Action<long> moved, CancellationToken ct)
    {
        using var output = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 65536);
        return session.Download(link, path, size, output, typeByte, moved, ct);
    }

    // The whole file: downloaded to .tmp, decoded to .tmp2 and checked against the last signature.
    private void Direct(PatchSession session, PatchServerLink link, PatchFile f, Action<long> moved, CancellationToken ct)
    {
        var dest = Local(f.Name);
        Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
        var tmp = dest + ".tmp";
        var tmp2 = dest + ".tmp2";
        var type = Fetch(session, link, f.Last.SlcPath, f.Last.SlcLen, tmp, true, moved, ct);
        PatchCodecs.DecodeSlc(type, tmp, tmp2, f.Last.Sig.Length, ct);
        File.Delete(tmp);
        Verify(tmp2, f.Last.Sig, f.Name + " failed its check after download.", ct);
    }

    // A chain of update steps, each applied onto the previous result in .tmp2 and checked before the next.
    private void Indirect(PatchSession session, PatchServerLink link, PatchFile f, int from, bool baseIsTmp2,
        Action<long> moved, Action stepKept, CancellationToken ct)
    {
        var dest = Local(f.Name);
        var tmp = dest + ".tmp";
        var tmp2 = dest + ".tmp2";
        var tmp3 = dest + ".tmp3";
        for (int i = from; i < f.Lines.Count; i++)
        {
            var line = f.Lines[i];
            Fetch(session, link, line.OlcPath, line.OlcLen, tmp, false, moved, ct);
            // The first step reads the installed file unless the chain starts from a staged copy;
            // later steps read .tmp2. Output goes to .tmp3 and then over .tmp2, so no step writes
            // the file it is reading.
            PatchCodecs.ApplyOlc(tmp, i == from && !baseIsTmp2 ? dest : tmp2, tmp3, line.Sig.Length, ct);
            File.Delete(tmp);
            File.Move(tmp3, tmp2, overwrite: true);
            Verify(tmp2, line.Sig, f.Name + " failed its check after an update step.", ct);
            // Marks the bytes so far as kept; a later network failure takes back only what came
            // after this step.
            stepKept();
        }
    }

    private static void Verify(string tmp2, FileSig sig, string message, CancellationToken ct)
    {
        if (FileSig.Of(tmp2, ct) == sig) return;
        // A copy that fails its check is removed so it can't be promoted.
        File.Delete(tmp2);
        throw new InvalidDataException(message);
    }

    /// <summary>Fails a staged environment before any file is promoted.<para>
    /// An update's `env.dat` is an area selector. Staged files whose area doesn't match this
    /// product's region are removed, so the same files stay owed.</para></summary>
    /// <remarks>Japan is `00`; the worldwide family uses `01` or `02`.</remarks>
    internal void CheckStagedEnv(List<PatchFile> manifest)
    {
        if (Product.Game != Provenance.Common.Install.GameProduct.Viewer) return;

        foreach (var relative in new[] { Path.Combine("EU", "env.dat"), Path.Combine("data", "utf", "env.dat") })
        {
            var staged = Path.Combine(Dir, relative) + ".tmp2";
            if (!File.Exists(staged)) continue;
            var area = Provenance.Common.PolFormat.PolEnv.Value(staged, "POL_UCS_AREA_KBN");
            // The area must be 00, 01 or 02, and it must be 00 exactly when the product's region
            // is Japan.
            if ((area != "00" && area != "01" && area != "02") ||
                (area == "00") != PatchProduct.IsJapan(Product.Region))
            {
                // Every staged copy in the list is removed, not only env.dat, so no file from this
                // set is promoted.
                foreach (var file in manifest)
                {
                    var leftover = Local(file.Name) + ".tmp2";
                    if (File.Exists(leftover)) Provenance.Common.IO.AtomicFile.DeleteReadOnly(leftover);
                }
                throw Shown.Mark(new InvalidDataException(
                    $"PlayOnline's update server sent {Product.Name} files for another version of PlayOnline, so none of them were installed."));
            }
        }
    }

    private PatchResult Apply(List<PatchFile> manifest, string local, string server)
    {
        CheckStagedEnv(manifest);
        var deferred = false;
        var q = new StringBuilder();
        foreach (var f in manifest)
        {
            // The same stamp rule as the scan, so a file the scan skipped is never promoted here.
            if (local.Length > 0 && PolVersion.Value(f.Last.Stamp) <= PolVersion.Value(local)) continue;
            var dest = Local(f.Name);
            var tmp2 = dest + ".tmp2";
            if (!File.Exists(tmp2)) continue; // already current — signature-checked in Decide, either way
            // Reset2 files aren't moved now.
            if (f.Attribute == BlockAttribute.Reset2)
            {
                // Handed to the viewer to replace instead of being moved into place now.
                if (!ViewerQueue.Queue(Product.ViewerFolder, Product.Folder.TrimEnd('\\') + "\\" + f.Name))
                    throw Shown.Mark(new IOException($"Provenance couldn't set {f.Name} to update when PlayOnline restarts. Try again."));
                q.Append(f.Name).Append(' ');
                deferred = true;
            }
            else Replace(tmp2, dest);
        }

        // Recording the new version is the last thing there is.
        Provenance.Common.PolFormat.PatchVer.Write(Product, server);
        // Written even when empty, so the previous run's queue list is replaced. Names are
        // separated by spaces.
        WriteText("patch.rst", q.ToString());
        return deferred ? PatchResult.UpdatedQueued : PatchResult.Updated;
    }

    private static void Replace(string staged, string target)
    {
        // Cleared first; a read-only target would make the overwrite fail.
        Provenance.Common.IO.AtomicFile.ClearReadOnly(target);
        File.Move(staged, target, overwrite: true);
    }

    // Read-only marks are cleared at the last moment before a write.
    private void WriteText(string name, string text) => WriteBytes(name, Encoding.Latin1.GetBytes(text));

    private void WriteBytes(string name, byte[] bytes)
    {
        var path = Path.Combine(Dir, name);
        var sub = path + ".provenance";
        // Written beside the target and moved over it, so the target never holds a partial write.
        File.WriteAllBytes(sub, bytes);
        Replace(sub, path);
    }

    private readonly record struct Decision(Kind Kind, int From, long Bytes, bool FromTmp2);

    // A fixed pool of worker threads, each with its own connection, draining a shared queue of files.
    // A file that fails on a network error is put back for another connection to retry.
    private sealed class DownloadWorkers(
        PatchSession session, int connections, string productName, long total,
        IProgress<PatchProgress>? progress,
        Action<PatchServerLink, PatchFile, Action<long>, Action, CancellationToken> fetch)
    {
        public void Run(IEnumerable<PatchFile> files, CancellationToken ct)
        {
            var queue = new ConcurrentQueue<PatchFile>(files);
            var attempts = new ConcurrentDictionary<string, int>();

            // Linked, so both the caller's cancellation and Fail stop every worker.
            var stop = CancellationTokenSource.CreateLinkedTokenSource(ct);
            try
            {
                var gate = new object();
                long done = 0;
                long lastReport = 0;
                Exception? failure = null;
                Exception? lastNetwork = null;
                void Add(long n, bool force = false)
                {
                    lock (gate)
                    {
                        done += n;
                        // Reports at most every 250 ms, except when forced or once done reaches
                        // total.
                        if (!force && done < total && Environment.TickCount64 - lastReport < 250) return;
                        lastReport = Environment.TickCount64;
                        progress?.Report(new PatchProgress(PatchPhase.Download,
                            $"Downloading {productName}: {ByteText.Mb(done, "0.0")} of {ByteText.Mb(total, "0.0")} MB",
                            total > 0 ? Math.Clamp(done / (double)total, 0d, 1d) : -1d));
                    }
                }
                void Fail(Exception e)
                {
                    Interlocked.CompareExchange(ref failure, e, null);
                    stop.Cancel();
                }
                void Drain()
                {
                    PatchServerLink? link = null;
                    try
                    {
                        while (!stop.IsCancellationRequested && queue.TryDequeue(out var f))
                        {
                            // counted is this attempt's bytes; kept is the count at its last
                            // verified step.
                            long counted = 0, kept = 0;
                            var connecting = link is null;
                            try
                            {
                                link ??= session.Connect(stop.Token).Link;
                                connecting = false;
                                fetch(link, f, n => { counted += n; Add(n); }, () => kept = counted, stop.Token);
                            }
                            catch (PatchServerNetworkException e) when (!stop.IsCancellationRequested)
                            {
                                // For example, 10 MB counted with 6 MB kept takes 4 MB back off
                                // the total.
                                Add(kept - counted); // this attempt's bytes came off the count
                                link?.Dispose();
                                link = null;
                                lastNetwork = e;
                                // A failure to connect doesn't count against the file; a third
                                // failed transfer of the same file ends the run.
                                if (!connecting && attempts.AddOrUpdate(f.Name, 1, (_, n) => n + 1) >= 3)
                                {
                                    Fail(e); // a file that keeps failing is a real error
                                    return;
                                }
                                queue.Enqueue(f); // retry on another connection
                                if (connecting) return; // this worker couldn't open a connection
                            }
                        }
                    }
                    catch (OperationCanceledException) when (stop.IsCancellationRequested) { }
                    catch (Exception e) { Fail(e); }
                    finally { link?.Dispose(); }
                }

                // A worker that fails to start stops the pool; the ones already running are joined.
                void Start(int workers)
                {
                    var threads = new List<Thread>();
                    try
                    {
                        for (int i = 0; i < workers; i++)
                        {
                            var t = new Thread(new ThreadStart(Drain)) { IsBackground = true, Name = $"update {i}" };
                            t.Start();
                            threads.Add(t);
                        }
                    }
                    catch { stop.Cancel(); threads.ForEach(t => t.Join()); throw; }
                    threads.ForEach(t => t.Join());
                }
                // If every worker quit after failing to connect while files remain, one more
                // worker tries once.
                Start(Math.Max(1, connections));
                if (failure is null && !ct.IsCancellationRequested && !queue.IsEmpty)
                    Start(1);

                // Checked first, so a caller's cancellation wins over the failure it set off in a
                // worker.
                ct.ThrowIfCancellationRequested(); // before anything raised on the way out
                if (failure is not null) ExceptionDispatchInfo.Capture(failure).Throw();
                if (!queue.IsEmpty)
                    throw new PatchServerNetworkException(
                        $"PlayOnline's update server stopped answering, so {queue.Count:N0} {productName} files weren't downloaded. Try again in a moment.",
                        lastNetwork!);
                // Forces a final report at the full total.
                Add(0, force: true);
            }
            finally { stop.Dispose(); }
        }
    }

    private enum Kind { Skip, Current, Direct, Indirect }
}

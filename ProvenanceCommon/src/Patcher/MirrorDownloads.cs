using System.Security.Cryptography;
using Provenance.Common.Game;
using Provenance.Common.Install;
using Provenance.Common.Mirror;
using Provenance.Common.Progress;
using Provenance.Common.Security;

namespace Provenance.Common.Patcher;

/// <summary>Reads a mirror's file list, checks each file against that list, and downloads and verifies the ones that
/// don't match.</summary>
public static class MirrorDownloads
{
    /// <summary>The number of downloads running alongside each other when the caller has no say.</summary>
    public const int DefaultParallel = 8;

    /// <summary>How long an answer may sit still, headers included, before it counts as a failure.
    /// <para>The wait starts over each time bytes arrive.</para></summary>
    internal static readonly TimeSpan DefaultIdleTimeout = TimeSpan.FromSeconds(30);

    /// <summary>How long to wait before a failed round is tried again, so that a mirror that is there again gets a chance
    ///  to answer.</summary>
    public static TimeSpan RoundWait { get; set; } = TimeSpan.FromSeconds(2);

    /// <summary>How often the renderer is told where a run stands.</summary>
    private static readonly TimeSpan ReportInterval = TimeSpan.FromMilliseconds(250);

    /// <summary>How many rounds a download gets before it is given up on.</summary>
    private const int Attempts = 3;

    /// <summary>How far a scan moves between two reports.</summary>
    private const long ReportStep = 4L << 20;

    /// <summary>Where the file would go if it were given this path, and nowhere but the folder it was named for.</summary>
    public static string SafePath(string folder, string relative) =>
        PathInside.Resolve(folder, relative) ?? throw new InvalidDataException("The mirror index names an unsafe path: " + relative);

    /// <summary>Why a loaded index cannot be acted on, or null when all of its paths are safe.</summary>
    internal static string? Unusable(string folder, MirrorIndex index)
    {
        try
        {
            foreach (MirrorEntry entry in index.Files)
            {
                // This throws at the first unsafe path, so only that one is named.
                SafePath(folder, entry.Path);
            }

            return null;
        }
        catch (InvalidDataException ex)
        {
            return $"the {index.Product} index {index.Version} is unusable: {ex.Message}";
        }
    }

    /// <summary>A short list of names, with the excess named once at its end.</summary>
    public static string NameList(IReadOnlyCollection<string> names, int max = 10) =>
        string.Join(", ", names.Take(max)) + (names.Count > max ? $" and {names.Count - max} more" : "");

    /// <summary>The entries of the newer index whose path the older index does not know, or whose hash differs from the
    /// older index's; paths are compared ignoring case, hashes exactly.</summary>
    public static IReadOnlyList<MirrorEntry> Diff(MirrorIndex from, MirrorIndex to)
    {
        Dictionary<string, string> old = new(StringComparer.OrdinalIgnoreCase);
        foreach (MirrorEntry entry in from.Files)
        {
            // When a path appears twice, the later hash wins.
            old[entry.Path] = entry.Sha256;
        }

        // Paths that are only in the older index are not reported.
        return to.Files.Where(e => !(old.TryGetValue(e.Path, out string? sha) && sha == e.Sha256)).ToList();
    }

    /// <summary>Which of the indexed files are not there in the size and content the index says, with byte progress as
    /// the files are read.</summary>
    /// <remarks>Files are checked in parallel, one per processor.</remarks>
    public static async Task<IReadOnlyList<MirrorEntry>> ScanAsync(string folder, MirrorIndex index, IProgress<ByteProgress>? progress,
        CancellationToken ct, bool keepLargeAddressAware = false)
    {
        long total = index.Files.Sum(f => f.Size), done = 0;
        // Each task writes only its own slot, so no lock is needed, and the result keeps index
        // order.
        bool[] damaged = new bool[index.Files.Count];
        var options = new ParallelOptions { MaxDegreeOfParallelism = Environment.ProcessorCount, CancellationToken = ct };

        await Parallel.ForEachAsync(Enumerable.Range(0, index.Files.Count), options, async (i, token) =>
        {
            MirrorEntry entry = index.Files[i];

            long counted = 0, pending = 0;
            // counted and pending belong to this one file's task; only done is shared, through
            // Interlocked.
            damaged[i] = !await MatchesAsync(folder, entry, keepLargeAddressAware, n =>
            {
                counted += n;
                pending += n;
                if (pending >= ReportStep)
                {
                    Flush();
                }
            }, token);
            // A file that is missing, the wrong size or unreadable reads fewer bytes than its
            // size, so the rest is added here and the scan still ends at the total. For example, a
            // missing 10 MB file adds all 10 MB at once.
            if (counted < entry.Size)
            {
                pending += entry.Size - counted;
            }

            Flush();

            void Flush()
            {
                if (pending <= 0)
                {
                    return;
                }

                long step = pending;
                pending = 0;
                // Reports from parallel files can reach the renderer out of order, so a smaller
                // figure may follow a larger one.
                progress?.Report(new ByteProgress(Interlocked.Add(ref done, step), total));
            }
        });

        return index.Files.Where((_, i) => damaged[i]).ToList();
    }

    /// <summary>Whether there is a file where the entry says, exactly that long, and with those bytes.</summary>
    /// <remarks><para><paramref name="read"/> reports how many bytes were read, so a slow check can say it is still checking.</para>
    /// <para>When <paramref name="keepLargeAddressAware"/> is set, a file that differs only by its large-address-aware
    /// flag also counts as matching.</para></remarks>
    private static async Task<bool> MatchesAsync(string folder, MirrorEntry entry, bool keepLargeAddressAware,
        Action<long> read, CancellationToken ct)
    {
        try
        {
            string dest = Path.Combine(folder, entry.Path);
            FileInfo info = new(dest);
            // A size mismatch is settled without reading the file.
            if (!info.Exists || info.Length != entry.Size)
            {
                return false;
            }

            await using FileStream fs = new(dest, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, true);
            using IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            byte[] buf = new byte[81920];
            for (int read2; (read2 = await fs.ReadAsync(buf, ct)) > 0;)
            {
                hash.AppendData(buf, 0, read2);
                read(read2);
            }

            // The comparison is exact, so the index's hashes must be lowercase hex to match.
            string found = Convert.ToHexStringLower(hash.GetHashAndReset());
            return found == entry.Sha256 || (keepLargeAddressAware && LargeAddressAware.Matches(entry.Path, entry.Sha256, found));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // An unreadable file counts as damaged instead of stopping the scan.
            return false;
        }
    }

    /// <summary>Total compressed bytes the given entries cost, each stored body once: entries that share a place in a pack
    /// are downloaded once.</summary>
    public static long DownloadSize(IEnumerable<MirrorEntry> work) =>
        work.DistinctBy(Place).Sum(e => e.CompressedSize);

    /// <summary>
    /// Entries share a body only when all five values match; the same offset with a different hash
    /// stays separate.
    /// </summary>
    private static (string Pack, long Offset, string Sha256, long Size, long CompressedSize) Place(MirrorEntry e) =>
        (e.Pack, e.Offset, e.Sha256, e.Size, e.CompressedSize);

    /// <summary>Downloads and verifies all of the given entries, up to <paramref name="parallel"/> at a time, and hands back
    /// the ones that could not be had, reporting bytes as they arrive.</summary>
    /// <remarks>A body a pack holds once but the index names more than once is downloaded once and written to every place it
    /// belongs. Up to three rounds go over whatever is still missing; an entry whose failure is local is not tried again.</remarks>
    public static async Task<IReadOnlyList<MirrorEntry>> DownloadAllAsync(MirrorClient client, string region, string folder,
        IReadOnlyList<MirrorEntry> work, int parallel = DefaultParallel, IProgress<ByteProgress>? progress = null, CancellationToken ct = default,
        Action<MirrorEntry, Exception>? onFailure = null, TimeSpan? idleTimeout = null, Action<MirrorEntry, int, Exception>? onRetry = null)
    {
        // Every path is checked before anything is fetched, so one unsafe path throws before any
        // file is written.
        string[] paths = work.Select(e => SafePath(folder, e.Path)).ToArray();
        long done = 0, total = 0;
        TimeSpan idle = idleTimeout ?? DefaultIdleTimeout;

        // One location per stored body, keyed by its first entry.
        Dictionary<MirrorEntry, Location> at = new(ReferenceEqualityComparer.Instance);

        // The location each entry of the work list belongs to.
        Location[] locOf = new Location[work.Count];
        foreach (IGrouping<(string Pack, long Offset, string Sha256, long Size, long CompressedSize), int> same in Enumerable.Range(0, work.Count).GroupBy(i => Place(work[i])))
        {
            // Ordered by the index's path, so that the first entry is the same one on every run.
            int[] idx = same.OrderBy(i => work[i].Path, StringComparer.Ordinal).ToArray();
            // Paths that differ only in case are written once.
            Location location = new(work[idx[0]], idx.Select(i => paths[i]).Distinct(StringComparer.OrdinalIgnoreCase).ToArray());
            foreach (int i in idx)
            {
                locOf[i] = location;
            }

            // Keys are compared by reference, so the lookups in FetchSpanAsync need the spans to
            // carry these same first-entry instances.
            at[location.Entry] = location;
        }

        // Each shared body is counted once, as in DownloadSize.
        total = at.Values.Sum(l => l.Entry.CompressedSize);
        done = 0;

        // A zero or negative count becomes one download at a time.
        var opts = new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, parallel), CancellationToken = ct };

        using CancellationTokenSource stopReports = new();
        Task reporter = progress is null ? Task.CompletedTask : ReportEveryAsync(progress, () => new ByteProgress(Interlocked.Read(ref done), total), stopReports.Token);
        try
        {
            List<Location> pending = [.. at.Values];
            for (int round = 1; round <= Attempts && pending.Count > 0; round++)
            {
                if (round > 1)
                {
                    // This is reported per work entry, so every path sharing the failed body is
                    // told, with the number of the round that failed.
                    HashSet<Location> retrying = new(pending, ReferenceEqualityComparer.Instance);
                    for (int i = 0; i < work.Count; i++)
                    {
                        if (retrying.Contains(locOf[i]) && locOf[i].Last is { } last)
                        {
                            onRetry?.Invoke(work[i], round - 1, last);
                        }
                    }

                    await Task.Delay(RoundWait, ct);
                }

                await Parallel.ForEachAsync(MirrorPacks.Plan(pending.Select(l => l.Entry), 1L << 20), opts, async (span, token) =>
                {
                    await FetchSpanAsync(client, region, span, at, idle, n => Interlocked.Add(ref done, n), token);
                });

                // Successes drop out, and so do local failures, which another round would not
                // change.
                pending = [.. pending.Where(l => !(l.Last is null) && !MirrorFailure.IsLocal(l.Last))];
            }

            // Entries that failed are counted as done, so the byte count ends at the total.
            foreach (Location l in at.Values.Where(l => l.Last is not null))
            {
                Interlocked.Add(ref done, l.Entry.CompressedSize);
            }
        }
        finally
        {
            // The reporter is stopped and awaited before the final report, so no timer report
            // lands after it.
            stopReports.Cancel();
            await reporter;
        }

        for (int i = 0; i < work.Count; i++)
        {
            if (locOf[i].Last is { } last)
            {
                onFailure?.Invoke(work[i], last);
            }
        }

        progress?.Report(new ByteProgress(Interlocked.Read(ref done), total));
        // This is per work entry, so every path sharing a failed body is handed back.
        return work.Where((_, i) => locOf[i].Last is not null).ToList();
    }

    /// <summary>One stored body in a pack and the places it is written to, with the last failure it met.</summary>
    private sealed record Location(MirrorEntry Entry, string[] Targets)
    {
        public Exception? Last { get; set; }
    }

    /// <summary>Reads one span of a pack and decodes each entry in it to its targets, marking the entries it could not
    /// finish.</summary>
    private static async Task FetchSpanAsync(MirrorClient client, string region, MirrorSpan span,
        Dictionary<MirrorEntry, Location> at, TimeSpan idle, Action<long> add, CancellationToken token)
    {
        // The idle window starts over each time bytes arrive, so a slow but moving answer is not cut off.
        CancellationTokenSource cts = CancellationTokenSource.CreateLinkedTokenSource(token);
        try
        {
            cts.CancelAfter(idle);

            // The entry whose bytes are still expected, and how many of its bytes have been counted.
            int i = 0;
            long got = 0;
            try
            {
                await using Stream body = await client.OpenSpanAsync(region, span.Pack, span.Start, span.Length, cts.Token, _ => cts.CancelAfter(idle));
                byte[] gap = new byte[81920];
                long pos = span.Start;

                while (i < span.Entries.Count)
                {
                    Location loc = at[span.Entries[i]];
                    MirrorEntry entry = loc.Entry;

                    // An overlapping entry is marked failed without reading; pos stays put, so the
                    // entries after it are still read from the right place.
                    if (entry.Offset < pos)
                    {
                        loc.Last = new InvalidDataException($"mirror entry {entry.Path} overlaps the entry before it in its pack");
                    }
                    else
                    {
                        // Bytes between the previous entry and this one are read and dropped.
                        for (long left = entry.Offset - pos; left > 0;)
                        {
                            int n = await body.ReadAsync(gap.AsMemory(0, (int)Math.Min(gap.Length, left)), cts.Token);
                            if (n == 0)
                            {
                                throw new HttpIOException(HttpRequestError.ResponseEnded, "the mirror's answer ended early");
                            }

                            left -= n;
                        }

                        // This starts at zero so that a failure takes back only this entry's
                        // partial bytes.
                        got = 0;
                        try
                        {
                            await MirrorClient.DecodeAsync(body, entry, loc.Targets, cts.Token, n =>
                            {
                                got += n;
                                add(n);
                            });
                            loc.Last = null;
                        }
                        catch (Exception ex) when (!(ex is OperationCanceledException) && got == entry.CompressedSize && Expected(ex))
                        {
                            // Wrong bytes when every byte was there is this entry's own failure, not the span's: the next
                            // entry's answer is unaffected.
                            loc.Last = ex;
                            // The bytes are taken back so that a later round does not count this
                            // body twice.
                            add(-got);
                        }

                        // This is reset so that a failure while skipping the next gap does not
                        // take this entry's bytes back a second time.
                        got = 0;
                        pos = entry.Offset + entry.CompressedSize;
                    }

                    i++;
                }
            }
            catch (OperationCanceledException ex) when (!token.IsCancellationRequested)
            {
                MarkRest(ex);
            }
            catch (Exception ex) when (Expected(ex))
            {
                MarkRest(ex);
            }

            void MarkRest(Exception ex)
            {
                // Only the bytes of the entry cut off partway are taken back; the entries finished
                // before it keep theirs.
                add(-got);
                // This marks from the current entry onward, since the stream's position is no
                // longer known.
                while (i < span.Entries.Count)
                {
                    at[span.Entries[i]].Last = ex;
                    i++;
                }
            }
        }
        finally
        {
            cts.Dispose();
        }
    }

    /// <summary>Whether a failure is one that bad data or a bad connection can cause, so that an entry is marked failed
    /// rather than the whole run thrown.</summary>
    private static bool Expected(Exception ex) => ex is InvalidDataException or HttpRequestException or IOException or UnauthorizedAccessException;

    /// <summary>Reports progress periodically until the token is cancelled.</summary>
    private static async Task ReportEveryAsync(IProgress<ByteProgress> progress, Func<ByteProgress> read, CancellationToken stop)
    {
        using PeriodicTimer timer = new(ReportInterval);
        try
        {
            // Cancelling stop throws here and the exception is swallowed, so awaiting the reporter
            // does not throw.
            while (await timer.WaitForNextTickAsync(stop))
            {
                progress.Report(read());
            }
        }
        catch (OperationCanceledException)
        {
        }
    }
}

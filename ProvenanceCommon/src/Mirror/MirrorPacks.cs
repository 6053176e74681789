namespace Provenance.Common.Mirror;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

/// <summary>Pack grouping and ranged-read planning (ADR-0161).</summary>
public static class MirrorPacks
{
    /// <summary>The 64 MB pack target (ADR-0161).</summary>
    public const long TargetSize = 64L * 1024 * 1024;

    /// <summary>Largest gap worth over-reading once ranged — 1 MB ≈ 80 ms on a 100 Mb/s line (ADR-0161).</summary>
    public const long MaxGap = 1L * 1024 * 1024;

    /// <summary>Group by the size rule: append while the running total stays under <paramref name="targetSize"/>.</summary>
    /// <returns>(start, count) runs over <paramref name="compressedSizes"/>.</returns>
    public static IReadOnlyList<(int Start, int Count)> Group(
        IReadOnlyList<long> compressedSizes, long targetSize = TargetSize)
    {
        // Each run is (first index, count) into compressedSizes, and consecutive runs cover every
        // index once. Empty input yields no runs.
        List<(int, int)> runs = new();
        int start = 0;
        long total = 0;
        for (int i = 0; i < compressedSizes.Count; i++)
        {
            // i > start keeps every run at least one entry long, so an entry bigger than
            // targetSize becomes a run of its own. With a 64 MB target, sizes 40, 30, 10 MB group
            // as (0,1) and (1,2). A total exactly equal to the target still appends.
            if (i > start && total + compressedSizes[i] > targetSize)
            {
                runs.Add((start, i - start));
                start = i;
                total = 0;
            }
            total += compressedSizes[i];
        }
        // Closes the trailing run, which the loop never flushes.
        if (compressedSizes.Count > start) runs.Add((start, compressedSizes.Count - start));
        return runs;
    }

    /// <summary>Coalesce entries into spans: per pack ordered by offset, ranges within
    /// <paramref name="maxGap"/> merging. Spans return longest first — big sequential GETs.</summary>
    public static IReadOnlyList<MirrorSpan> Plan(IEnumerable<MirrorEntry> entries, long maxGap = MaxGap)
    {
        List<MirrorSpan> spans = new();
        // An entry with no pack throws rather than being planned. Packs are walked in ordinal
        // order so the plan is stable.
        foreach (var byPack in entries.GroupBy(e => e.Pack
            ?? throw new InvalidDataException($"entry {e.Path} has no pack")).OrderBy(g => g.Key, StringComparer.Ordinal))
        {
            long start = 0, end = 0;
            List<MirrorEntry>? run = null;
            foreach (var byOffset in byPack.GroupBy(e => e.Offset).OrderBy(g => g.Key))
            {
                var part = byOffset.OrderBy(e => e.Path, StringComparer.Ordinal).ToList();
                // Entries sharing an offset are one part, and its end is the largest size among
                // them.
                long partEnd = byOffset.Key + part.Max(e => e.CompressedSize);
                // The gap runs from the current end to the next offset, so an overlap gives a
                // negative gap and always merges. A run ending at 10 MB merges an entry at 10.5
                // MB.
                if (run != null && byOffset.Key - end <= maxGap)
                {
                    run.AddRange(part);
                    // Max, because an earlier part can reach past this one.
                    end = Math.Max(end, partEnd);
                }
                else
                {
                    if (run != null) spans.Add(new MirrorSpan(byPack.Key, start, end - start, run));
                    (start, end, run) = (byOffset.Key, partEnd, part);
                }
            }
            if (run != null) spans.Add(new MirrorSpan(byPack.Key, start, end - start, run));
        }
        // The tie-breaks keep equal-length spans in a fixed order.
        return spans.OrderByDescending(s => s.Length).ThenBy(s => s.Pack, StringComparer.Ordinal).ThenBy(s => s.Start).ToList();
    }
}

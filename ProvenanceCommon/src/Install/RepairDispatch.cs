using Provenance.Common.Mirror;
using Provenance.Common.PolFormat;

namespace Provenance.Common.Install;

/// <summary>
/// Which files the indexes say to replace, plus the other issues a repair would fix.
/// </summary>
/// <param name="Work">The entries to fetch, keyed by product slug.</param>
/// <param name="Bytes">The total size of the work.</param>
/// <param name="Indexes">The index each product's work came from, keyed by product slug.</param>
public sealed record RepairPlan(
    IReadOnlyDictionary<string, IReadOnlyList<MirrorEntry>> Work,
    long Bytes,
    IReadOnlyDictionary<string, MirrorIndex> Indexes)
{
    /// <summary>How many files were going to be replaced.</summary>
    public int Count => Work.Values.Sum(w => w.Count);

    /// <summary>Stale version files to remove.</summary>
    public IReadOnlyList<string> StaleVersions { get; init; } = [];

    /// <summary>Whether an update was left queued.</summary>
    public bool QueuePending { get; init; }
    /// <summary>Whether the DirectX dependency is missing.</summary>
    public bool DirectXMissing { get; init; }

    /// <summary>
    /// The number of things to do: files to replace, stale versions, a queued update
    /// and a missing DirectX dependency. Zero when there is nothing to do.
    /// </summary>
    public int Issues => Count + StaleVersions.Count
        + (QueuePending ? 1 : 0) + (DirectXMissing ? 1 : 0);
}

/// <summary>
/// Which files a repair replaced for one product.
/// </summary>
/// <param name="Product">The product slug the files were fetched for — <c>viewer</c> or <c>ffxi</c>.</param>
/// <param name="Files">Tree-relative paths, exactly as in the index.</param>
public sealed record RepairedFiles(string Product, IReadOnlyList<string> Files);

/// <summary>
/// The shape of a completed repair: how much was replaced, what else was fixed, and <i>which
/// files</i>.
/// </summary>
/// <param name="FilesReplaced">Replacements made, across both products.</param>
/// <param name="OtherFixes">Non-file fixes applied.</param>
public sealed record RepairResult(int FilesReplaced, int OtherFixes)
{
    /// <summary>What was replaced, one entry per product. Empty when nothing was replaced.</summary>
    public IReadOnlyList<RepairedFiles> Replaced { get; init; } = [];

    /// <summary>
    /// Human-readable lines for the non-file fixes. <see cref="OtherFixes"/> is
    /// their count.
    /// </summary>
    public IReadOnlyList<string> Fixes { get; init; } = [];
}

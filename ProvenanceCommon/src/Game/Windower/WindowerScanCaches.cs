using System.Collections.Concurrent;

namespace Provenance.Common.Game.Windower;

/// <summary>One in-process cache per folder, so every scan of the same folder shares its answers
/// instead of each one starting cold.</summary>
internal static class WindowerScanCaches
{
	private static readonly object Gate = new();
	/// <summary>
	/// Keyed by the normalized folder, ignoring case, so differently spelled paths to one install
	/// share a cache.
	/// </summary>
	private static readonly Dictionary<string, WindowerScanCache> Open = new(StringComparer.OrdinalIgnoreCase);
	internal static string? RootOverride { get; set; }
	internal static Func<DateTime>? NowOverride { get; set; }
	internal static WindowerScanCache For(string folder)
	{
		var key = WindowerScanCache.Normal(folder);
		lock (Gate)
		{
			// Created under the lock, so concurrent callers get one instance. NowOverride is read
			// only at creation.
			if (!Open.TryGetValue(key, out var cache))
				cache = Open[key] = new WindowerScanCache(key, WindowerScanCache.FileFor(key, RootOverride)) { Now = NowOverride ?? (() => DateTime.UtcNow) };
			return cache;
		}
	}
}

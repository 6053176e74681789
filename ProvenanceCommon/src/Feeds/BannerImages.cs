using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Provenance.Common.IO;

namespace Provenance.Common.Feeds;

/// <summary>The PlayOnline news banners the Notices page draws beside each item, kept on disk
/// like the rest of the feed cache.</summary>
/// <remarks>
/// Same rule as the text: fetch once, keep the file, every later paint off disk. A failed
/// download or one that isn't an image yields nothing (the card is then drawn without its
/// banner), so a dead link can't block an item's render and is not fetched again once it has
/// failed for good; a server that hangs is cut off at the client's timeout.
/// </remarks>
public static class BannerImages
{
	/// <summary>URLs that failed for good, and those already given their one retry after a
	/// transient failure.</summary>
	private static readonly ConcurrentDictionary<string, bool> Failed = new();
	private static readonly ConcurrentDictionary<string, bool> Retried = new();

	/// <summary>The largest banner accepted.</summary>
	private const int MaxImageBytes = 8 * 1024 * 1024;

	/// <summary>The client the banners are downloaded with.</summary>
	internal static HttpClient ImageHttp { get; set; } = NewClient();

	/// <summary>A client with the feed's 15-second timeout and the app's User-Agent.</summary>
	private static HttpClient NewClient()
	{
		var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
		HttpAgent.Set(http);
		return http;
	}

	/// <summary>The path of the cached banner for <paramref name="url"/>, downloading it first
	/// if this is the first time it's been shown.</summary>
	public static async Task<string?> LocalAsync(string url, CancellationToken ct = default)
	{
		try
		{
			if (!Uri.TryCreate(url, UriKind.Absolute, out var source) ||
				PlayOnlineSite.UpgradeBannerUrl(source) is not { } u) return null;
			var dir = FeedCache.Folder("images");
			if (dir is null) return null;
			var ext = Path.GetExtension(u.AbsolutePath).ToLowerInvariant();
			if (ext is not (".jpg" or ".jpeg" or ".png" or ".gif")) ext = ".img";
			// The name depends only on the upgraded URL, so links that upgrade to the same address
			// share one file.
			var name = FileHash.Sha256(Encoding.UTF8.GetBytes(u.AbsoluteUri))[..32] + ext;
			var path = Path.Combine(dir, name);
			// A zero-length file counts as absent and is fetched again.
			if (File.Exists(path) && new FileInfo(path).Length > 0)
			{
				try
				{
					// Recency for Prune, so a banner still being shown is kept.
					File.SetLastWriteTimeUtc(path, DateTime.UtcNow);
				}
				catch
				{
				}
				return path;
			}
			var key = u.AbsoluteUri;
			if (Failed.ContainsKey(key)) return null;
			Fetched fetched;
			try
			{
				fetched = await FetchAsync(u, ct).ConfigureAwait(false);
			}
			catch (Exception) when (!ct.IsCancellationRequested)
			{
				// Transport failure: a second chance on a later call, then never.
				fetched = new(null, false);
			}
			if (fetched.Bytes is not { } bytes)
			{
				// TryAdd succeeds only on the first transient failure, so that call returns null
				// without marking the URL and the next call fetches again; a second transient
				// failure or any Final one is remembered.
				if (fetched.Final || !Retried.TryAdd(key, true)) Failed[key] = true;
				return null;
			}
			// An empty, oversized or non-image body is remembered as failed at once, with no
			// retry.
			if (bytes.Length == 0 || bytes.Length > MaxImageBytes || !LooksLikeImage(bytes))
			{
				Failed[key] = true;
				return null;
			}
			try
			{
				Directory.CreateDirectory(dir);
				await AtomicFile.WriteAsync(path, bytes, ct).ConfigureAwait(false);
			}
			catch (Exception) when (!ct.IsCancellationRequested)
			{
				// Unwritable cache folder: remembered as failed, so it isn't fetched again.
				Failed[key] = true;
				return null;
			}
			return path;
		}
		catch
		{
			// Every other error, a cancellation by the caller included, ends as null rather than
			// an exception.
			return null;
		}
	}

	/// <summary>Clears the failure set — tests only, which replay the same URLs and must not
	/// see an earlier test's failure still standing.</summary>
	internal static void ForgetFailures()
	{
		Failed.Clear();
		Retried.Clear();
	}

	/// <summary>What a fetch settled, and whether the settling is worth keeping.</summary>
	/// <remarks>
	/// Bytes null with Final false is the transient case (a server fault, a timeout, a throttle,
	/// a read cut short) — retried once, then remembered. Final is an answer that won't change:
	/// the bytes themselves, an oversized response, a client error other than timeout/429, a
	/// redirect with no destination, a URL that isn't a banner's, or too many redirects.
	/// </remarks>
	private readonly record struct Fetched(byte[]? Bytes, bool Final);

	/// <summary>Redirects followed before giving up.</summary>
	private const int Hops = 4;

	/// <summary>The bytes of <paramref name="u"/>, or null when the fetch settled without any.</summary>
	internal static async Task<byte[]?> DownloadAsync(Uri u, CancellationToken ct)
	{
		var fetched = await FetchAsync(u, ct).ConfigureAwait(false);
		return fetched.Bytes;
	}

	/// <summary>Reads <paramref name="u"/>'s bytes, following up to <see cref="Hops"/> redirects.</summary>
	private static async Task<Fetched> FetchAsync(Uri u, CancellationToken ct)
	{
		var current = u;
		// At most Hops requests in all, the first included; a chain still redirecting on the last
		// one falls through to the Final result below.
		for (var hop = 0; hop < Hops; hop++)
		{
			// Every hop must still be a banner address.
			if (PlayOnlineSite.UpgradeBannerUrl(current) is not { } upgraded) return new(null, true);
			current = upgraded;
			using var resp = await ImageHttp.GetAsync(current, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
			var code = (int)resp.StatusCode;
			if (code is >= 300 and < 400)
			{
				// A 3xx with no Location names nothing to chase: Final, not retried.
				if (resp.Headers.Location is not { } loc) return new(null, true);
				// A relative Location is resolved against the hop that returned it.
				current = loc.IsAbsoluteUri ? loc : new Uri(current, loc);
				continue;
			}
			// Final if it's a client error other than timeout or throttle, transient otherwise.
			if (!resp.IsSuccessStatusCode)
				return new(null, code is >= 400 and < 500 &&
					resp.StatusCode != HttpStatusCode.RequestTimeout && resp.StatusCode != HttpStatusCode.TooManyRequests);
			// A Content-Length over the cap is refused before buffering a byte.
			if (resp.Content.Headers.ContentLength is > MaxImageBytes) return new(null, true);
			using var budget = CancellationTokenSource.CreateLinkedTokenSource(ct);
			// With ResponseHeadersRead the client's timeout stops at the headers, so the body read
			// gets its own budget of the same length.
			budget.CancelAfter(ImageHttp.Timeout);
			// A fixed budget over the whole read; running out of it is a transient failure
			// unless the caller itself cancelled.
			try
			{
				await using var stream = await resp.Content.ReadAsStreamAsync(budget.Token).ConfigureAwait(false);
				using var ms = new MemoryStream();
				var buffer = new byte[81920];
				int read;
				while ((read = await stream.ReadAsync(buffer, budget.Token).ConfigureAwait(false)) > 0)
				{
					// Checked before writing, so a body with no Content-Length or a wrong one
					// still stops the read at the cap.
					if (ms.Length + read > MaxImageBytes) return new(null, true);
					ms.Write(buffer, 0, read);
				}
				return new(ms.ToArray(), true);
			}
			catch (OperationCanceledException) when (!ct.IsCancellationRequested)
			{
				return new(null, false);
			}
		}
		// Ran out of hops — a redirect chain, not an answer.
		return new(null, true);
	}

	/// <summary>True if <paramref name="b"/> opens with the JPEG, PNG or GIF signature.</summary>
	internal static bool LooksLikeImage(byte[] b) =>
		b.Length >= 4 &&
		((b[0] == 0xFF && b[1] == 0xD8) || // JPEG
		 (b[0] == 0x89 && b[1] == 0x50 && b[2] == 0x4E && b[3] == 0x47) || // PNG (89 'P' 'N' 'G')
		 (b[0] == (byte)'G' && b[1] == (byte)'I' && b[2] == (byte)'F')); // GIF

	/// <summary>Deletes the banner file <paramref name="localPath"/> points at, if it lies under
	/// <see cref="FeedCache.Folder">images/</see> at all.</summary>
	/// <remarks>Silent on any failure or any path outside <c>images/</c>, same as
	/// <see cref="Prune"/>.</remarks>
	public static void Forget(string localPath)
	{
		try
		{
			if (localPath is null || FeedCache.Folder("images") is not { } dir) return;
			// Only files under images/ are deleted; any other path is ignored.
			if (!Security.PathInside.IsUnder(dir, localPath)) return;
			File.Delete(Path.GetFullPath(localPath));
		}
		catch
		{
		}
	}

	/// <summary>Deletes cached banner files not written or shown within <paramref name="maxAge"/>.
	/// Silent on any failure.</summary>
	public static void Prune(TimeSpan maxAge)
	{
		try
		{
			if (FeedCache.Folder("images") is not { } dir || !Directory.Exists(dir)) return;
			// LocalAsync refreshes the write time on every cache hit, so this age counts from the
			// last showing as well as from the download.
			var cutoff = DateTime.UtcNow - maxAge;
			foreach (var file in Directory.EnumerateFiles(dir))
				if (File.GetLastWriteTimeUtc(file) < cutoff) FileDelete.Try(file);
		}
		catch
		{
		}
	}
}

using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Provenance.Common.Game.ThirdParty;
using Provenance.Common.IO;
using Serilog;

namespace Provenance.Common.Game.Windower;

/// <summary>
/// What the <em>last</em> scan of a Windower install said about each DLL -- so the next one opens and
/// hashes the ones that changed instead of every one of them.
///
/// The cached answers are keyed by path (relative to the install), size and times. The <b>create</b>
/// time is part of the key, because restoring a DLL over the top of an old one can keep its last-write
/// time while changing its creation time. A file that changed is read again, and an answer counts only
/// once the file has stopped changing (<see cref="Settled"/>).
///
/// A read that fails is never cached, so the next scan reads that one again.
/// </summary>
internal sealed class WindowerScanCache
{
	/// <summary>
	/// One row holds both the PE facts and the assembly version of a file, and a null part was
	/// never read. Times are UTC ticks.
	/// </summary>
	private sealed class FileRow
	{
		public string Name { get; set; } = "";
		public long Length { get; set; }
		public long Write { get; set; }
		public long Created { get; set; }
		public bool? Plugin { get; set; }
		public string? Version { get; set; }
		public uint? Interface { get; set; }
		public string? Assembly { get; set; }
	}

	private sealed class AddonRow
	{
		public string Name { get; set; } = "";
		public long Write { get; set; }
		public bool Main { get; set; }
	}

	private sealed class Shape
	{
		public int Format { get; set; }
		public string? Folder { get; set; }
		public List<FileRow>? Files { get; set; }
		public List<AddonRow>? Addons { get; set; }
	}

	/// <summary>Bumped when the shape or what goes in it changes.</summary>
	private const int Format = 2;

	/// <summary>For <see cref="Now"/>, so the age-out is testable without sleeping.</summary>
	internal Func<DateTime> Now { get; init; } = () => DateTime.UtcNow;

	/// <summary>A file touched within this long of the check may still be changing, so its answer is
	/// not kept.</summary>
	private static readonly TimeSpan Settled = TimeSpan.FromSeconds(2);

	private readonly string _folder;
	/// <summary>null is a cache that lives for the session only.</summary>
	private readonly string? _path;
	private bool _dirty;

	/// <summary>Guards every read and write of the caches and the save.</summary>
	private readonly object _gate = new();

	/// <summary>
	/// Null fields are left out of the JSON, so a part that was never read takes no space.
	/// </summary>
	private static readonly JsonSerializerOptions Json = new() { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };

	/// <summary>Every uncached read, for diagnostics and the tests to see.</summary>
	internal List<string> Reads { get; } = [];

	private Dictionary<string, FileRow> _files = new(StringComparer.Ordinal);
	private Dictionary<string, AddonRow> _addons = new(StringComparer.Ordinal);

	/// <summary>A cache file larger than this is not read.</summary>
	private const long MaxFileBytes = 4 * 1024 * 1024;
	/// <summary>Far above a folder's DLL count.</summary>
	private const int MaxRows = 20_000;

	internal WindowerScanCache(string folder, string? path)
	{
		// Normalized once, so Key and the saved Folder work from the same spelling.
		_folder = Normal(folder);
		_path = path;
		Load();
	}

	internal static string Normal(string folder) => Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder));

	/// <summary>Distinct folders in one app data folder can never share a cache.</summary>
	internal static string? FileFor(string folder, string? root)
	{
		var r = root ?? AppPaths.UserData;
		if (r is null) return null;
		// The folder is lower-cased before hashing, so spellings that differ only in case share
		// one file. The 16 hex digits are the first 8 bytes of the SHA-256.
		var key = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(Normal(folder).ToLowerInvariant()))).Substring(0, 16);
		return Path.Combine(r, "cache", $"windower-scan-{key}.json");
	}

	/// <summary>Never fatal: a cache that won't read is a cold start.</summary>
	private void Load()
	{
		var files = new Dictionary<string, FileRow>(StringComparer.Ordinal);
		var addons = new Dictionary<string, AddonRow>(StringComparer.Ordinal);
		try
		{
			if (_path is null || !File.Exists(_path) || new FileInfo(_path).Length > MaxFileBytes) return;
			var shape = JsonSerializer.Deserialize<Shape>(File.ReadAllText(_path, Encoding.UTF8), Json);
			// A file with another format, written for another folder under the same key, or
			// holding more rows than allowed is ignored whole.
			if (shape is not { Format: Format, Files: { } fr, Addons: { } ar }
				|| !string.Equals(shape.Folder, _folder, StringComparison.OrdinalIgnoreCase)
				|| fr.Count + ar.Count > MaxRows)
				return;
			// One bad or duplicate row discards every row, since the return skips the assignment
			// below and the cache starts empty.
			foreach (var r in fr)
				if (r is null || string.IsNullOrEmpty(r.Name) || !Sound(r.Version) || !Sound(r.Assembly) || !files.TryAdd(r.Name, r)) return;
			foreach (var r in ar)
				if (r is null || string.IsNullOrEmpty(r.Name) || !addons.TryAdd(r.Name, r)) return;
		}
		catch (Exception e) when (e is JsonException or IOException or UnauthorizedAccessException or NotSupportedException or ArgumentException)
		{
			// Reason is the type only, no message.
			Log.Information("Windower's scan cache couldn't be read ({Reason}), so the folder's scanned in full", e.GetType().Name);
			files.Clear();
			addons.Clear();
		}
		// Assigned only after every row has passed, so a half-read file never becomes the cache.
		_files = files;
		_addons = addons;
	}

	/// <summary>A file that passes the JSON check but isn't a version just isn't remembered.</summary>
	private static bool Sound(string? version) => string.IsNullOrEmpty(version) || Version.TryParse(version, out _);

	/// <summary>The path relative to the install, with forward slashes; null for a path outside it.</summary>
	private string? Key(string path)
	{
		var rel = Path.GetRelativePath(_folder, Path.GetFullPath(path));
		// A result starting with ".." climbs out of the install, and a rooted result is on another
		// drive. Either path is read but never cached.
		return rel.StartsWith("..", StringComparison.Ordinal) || Path.IsPathRooted(rel) ? null : rel.Replace('\\', '/');
	}

	/// <summary>A file whose last-write or create time is under two seconds old may still be changing,
	/// and a reparse point is never cached.</summary>
	private bool Cacheable(FileInfo fi) => fi.Exists
		&& (fi.Attributes & FileAttributes.ReparsePoint) == 0
		&& new[] { fi.LastWriteTimeUtc, fi.CreationTimeUtc }.Max() < Now() - Settled;

	private static bool Same(FileRow row, FileInfo fi) => row.Length == fi.Length && row.Write == fi.LastWriteTimeUtc.Ticks && row.Created == fi.CreationTimeUtc.Ticks;

	private static FileRow Fresh(string key, FileInfo fi) => new() { Name = key, Length = fi.Length, Write = fi.LastWriteTimeUtc.Ticks, Created = fi.CreationTimeUtc.Ticks };

	/// <summary>What <see cref="PeFile.Load"/> followed by <see cref="WindowerPlugins.Facts"/> says about a
	/// loadable file, from the cache when the file is unchanged -- read and put back when it isn't.
	/// <paramref name="info"/> is the listing's own snapshot when it has one, so the scan pays for the
	/// file's metadata once rather than twice.</summary>
	internal PeFacts? Pe(string path, FileInfo? info = null)
	{
		lock (_gate)
		{
			var fi = info ?? new FileInfo(path);
			if (!fi.Exists) return null;
			var key = Key(path);
			FileRow? row = null;
			// A row with no Plugin answer was made by Assembly alone, so the PE facts still have
			// to be read.
			if (key is not null && _files.TryGetValue(key, out row) && Same(row, fi) && row.Plugin is { } plugin && Sound(row.Version))
				return new PeFacts(plugin, row.Version is null ? null : Version.Parse(row.Version), row.Interface);
			Reads.Add(key ?? path);
			var pe = PeFile.Load(path, 16 * 1024 * 1024, 96);
			// A failed load returns before anything is stored, so the file is read again on the
			// next scan.
			if (pe is null) return null;
			var facts = WindowerPlugins.Facts(pe);
			if (key is not null && Cacheable(fi))
			{
				// An unchanged row is reused so its Assembly answer survives. A changed file gets
				// a fresh row, dropping answers about the old bytes.
				var entry = row is not null && Same(row, fi) ? row : Fresh(key, fi);
				entry.Plugin = facts.IsPlugin;
				entry.Version = facts.Version?.ToString();
				entry.Interface = facts.Interface;
				_files[key] = entry;
				_dirty = true;
			}
			return facts;
		}
	}

	/// <summary>The file's embedded assembly version, from the cache when the file is unchanged -- read
	/// with <paramref name="read"/> and put back when it isn't.</summary>
	internal Version? Assembly(string path, Func<Version?> read)
	{
		lock (_gate)
		{
			var fi = new FileInfo(path);
			if (!fi.Exists) return null;
			var key = Key(path);
			FileRow? row = null;
			if (key is not null && _files.TryGetValue(key, out row) && Same(row, fi) && row.Assembly is { } cachedVer
				&& Sound(cachedVer)) // a hand-edited "not-a-version" can't be remembered
				return cachedVer.Length == 0 ? null : Version.Parse(cachedVer);
			Reads.Add(key is null ? path + " (assembly)" : key + " (assembly)");
			var ver = read();
			if (key is not null && Cacheable(fi))
			{
				var r = row is not null && Same(row, fi) ? row : Fresh(key, fi);
				r.Assembly = ver?.ToString() ?? ""; // "" = no readable embedded version
				_files[key] = r;
				_dirty = true;
			}
			return ver;
		}
	}

	/// <summary>Whether the add-on folder has its main file, from the cache while the folder is
	/// unchanged.</summary>
	internal bool AddonMain(DirectoryInfo folder, Func<bool> read)
	{
		lock (_gate)
		{
			// Worked out before the lookup, so a folder touched in the last two seconds is always
			// read and never stored.
			var cacheable = (folder.Attributes & FileAttributes.ReparsePoint) == 0
				&& folder.LastWriteTimeUtc < Now() - Settled;
			// Add-on rows are keyed by the folder's name alone and compared on its last-write time
			// only.
			if (cacheable && _addons.TryGetValue(folder.Name, out var row) && row.Write == folder.LastWriteTimeUtc.Ticks)
				return row.Main;
			Reads.Add($"addons/{folder.Name}");
			var main = read();
			if (cacheable)
			{
				_addons[folder.Name] = new() { Name = folder.Name, Write = folder.LastWriteTimeUtc.Ticks, Main = main };
				_dirty = true;
			}
			return main;
		}
	}

	internal void KeepPlugins(IReadOnlySet<string> names)
	{
		lock (_gate)
		{
			var stale = new List<string>();
			foreach (var k in _files.Keys)
				if (k.StartsWith("plugins/", StringComparison.Ordinal) && !names.Contains(k["plugins/".Length..])) stale.Add(k);
			foreach (var k in stale)
			{
				_files.Remove(k);
				_dirty = true;
			}
		}
	}

	internal void KeepAddons(IReadOnlySet<string> names)
	{
		lock (_gate)
		{
			var stale = new List<string>();
			foreach (var k in _addons.Keys) if (!names.Contains(k)) stale.Add(k);
			foreach (var k in stale)
			{
				_addons.Remove(k);
				_dirty = true;
			}
		}
	}

	internal void Save()
	{
		try
		{
			lock (_gate)
			{
				// A session-only cache, or one with no new answers, writes nothing.
				if (!_dirty || _path is null) return;
				var json = JsonSerializer.Serialize(new Shape { Format = Format, Folder = _folder, Files = [.. _files.Values], Addons = [.. _addons.Values] }, Json);
				// The cache folder may not exist before the first save.
				Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
				AtomicFile.Write(_path, json);
				// Cleared only after the write succeeds, so a failed save is tried again on the
				// next call.
				_dirty = false;
			}
		}
		catch (Exception e) when (e is IOException or UnauthorizedAccessException)
		{
			Log.Information("Windower's scan cache couldn't be saved ({Reason})", e.GetType().Name);
		}
	}

	/// <summary>Forgets every answer and deletes the cache file.</summary>
	internal void Drop()
	{
		lock (_gate)
		{
			_files = new Dictionary<string, FileRow>(StringComparer.Ordinal);
			_addons = new Dictionary<string, AddonRow>(StringComparer.Ordinal);
			// Left clean, so a Save right after Drop won't write the emptied cache back.
			_dirty = false;
			if (_path is not null) FileDelete.Try(_path);
		}
	}

	internal void DropIfChanged(WindowerUpdateResult r)
	{
		// Any change the update made to the install drops every answer, rather than working out
		// which ones it touched.
		if (r.HookChanged || r.LauncherChanged || r.PluginsUpdated.Count > 0 || r.AddonsUpdated.Count > 0 || r.LibFilesWritten > 0 || r.AddonTreeChanged)
			Drop();
	}
}

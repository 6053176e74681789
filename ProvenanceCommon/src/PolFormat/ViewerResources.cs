using Provenance.Common.Game;
using Provenance.Common.Install;
using Provenance.Common.Settings;

namespace Provenance.Common.PolFormat;

/// <summary>
/// The one owner of the viewer's resources: its text, word filter and profile pictures, read from the viewer folder.
/// </summary>
public sealed class ViewerResources(
	ISettingsService settings,
	Func<PolRegion, string>? folder = null,
	Func<string, IReadOnlyDictionary<int, string>>? strings = null,
	Func<string, PolLanguageFilter>? filter = null,
	Func<string, ProfilePictureCatalog.Catalog>? pictures = null)
{
	private readonly ISettingsService _settings = settings;
	/// <summary>
	/// The defaults read the real install. The parameters let callers supply their own loaders.
	/// </summary>
	private readonly Func<PolRegion, string> _folder = folder ?? (r => PolPaths.TryGetInstallFolder(r, GameProduct.Viewer));
	private readonly Func<string, IReadOnlyDictionary<int, string>> _strings = strings ?? PolStringTable.Load;
	private readonly Func<string, PolLanguageFilter> _filter = filter ?? PolLanguageFilter.Load;
	private readonly Func<string, ProfilePictureCatalog.Catalog> _pictures = pictures ?? (dir => ProfilePictureCatalog.Load(dir));

	/// <summary>The viewer folder, or null when this machine has no install.</summary>
	public string? Folder => _settings.DetectedRegion is { } region ? _folder(region) : null;

	// Read once and held.
	private IReadOnlyDictionary<int, string>? _table;
	private PolLanguageFilter? _wordFilter;
	private ProfilePictureCatalog.Catalog? _catalog;
	private int _catalogGeneration;
	private bool _tableTried, _wordFilterTried;

	/// <summary>A piece of viewer text by ID, or the fallback when this copy of the viewer doesn't carry it.</summary>
	public string Text(int id, string fallback)
	{
		// The flag is set before loading, so a missing install or a load that throws is not
		// retried, and later calls get the fallback.
		if (!_tableTried) { _tableTried = true; _table = Strings(); }
		// An empty entry counts as absent and yields the fallback.
		return _table?.TryGetValue(id, out var text) is true && text.Length > 0 ? text : fallback;
	}

	/// <summary>Viewer text by ID outside Japan; in Japan, the given US text.</summary>
	public string TextOutsideJapan(int id, string us) =>
		_settings.DetectedRegion is not PolRegion.Japan ? Text(id, us) : us;

	/// <summary>The whole string table, or null without an install.</summary>
	public IReadOnlyDictionary<int, string>? Strings() => Folder is { } dir ? _strings(dir) : null;

	/// <summary>Whether the chat filter option is on.</summary>
	public bool FilterOn => PolOptions.ChatFilter(_settings.Current);

	/// <summary>The text with the viewer's word filter applied when the chat filter is on.</summary>
	public string Filtered(string text)
	{
		if (text.Length == 0 || !FilterOn) return text;
		// Until a region is detected, the load is retried on each call and the text passes through
		// unfiltered. Once tried, a null filter stays null.
		if (!_wordFilterTried && _settings.DetectedRegion.HasValue)
		{
			_wordFilterTried = true;
			_wordFilter = Folder is { } dir ? _filter(dir) : null;
		}
		return _wordFilter?.Apply(text) ?? text;
	}

	/// <summary>
	/// The profile-picture catalog, or null without a viewer folder. Read again when the extras' generation changes.
	/// </summary>
	public ProfilePictureCatalog.Catalog? Pictures
	{
		get
		{
			var generation = ProfilePictureExtras.Generation;
			// A new extras generation drops the held catalog so that it is read again below.
			if (_catalog is not null && _catalogGeneration != generation)
			{
				_catalog = null;
			}
			// Without a folder the catalog stays null and the next get tries again. The generation
			// is recorded only alongside a read.
			if (_catalog is null && Folder is { } dir) { _catalog = _pictures(dir); _catalogGeneration = generation; }
			return _catalog;
		}
	}
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Provenance.Common.PolFormat;

/// The profile-picture catalogue: proface0.txt (categories) and proface1.txt
/// (pictures). Each file is XOR-encrypted with the ASCII bytes of its own file
/// name as a repeating key, and the decoded text is UTF-16LE, optionally
/// preceded by an "FF FE" byte-order mark.
/// 
/// Picture ids are derived from the sheet number and the cell within that sheet
/// (<c>ProfilePictureSheets.IdOf</c>); at most 8 cells per sheet are read.
/// Callers pass a predicate that tells whether a sheet exists, and pictures whose
/// sheet is missing are not offered.
public static class ProfilePictureCatalog
{
    /// XOR-decodes one proface file with the ASCII bytes of its file name as a
    /// repeating key and strips the optional "FF FE" BOM.
    public static string Decode(byte[] data, string fileName)
    {
        var key = Encoding.ASCII.GetBytes(fileName);
        var plain = new byte[data.Length];
        for (var i = 0; i < data.Length; i++)
        {
            // The key must not be empty, since i % 0 throws DivideByZeroException.
            plain[i] = (byte)(data[i] ^ key[i % key.Length]);
        }

        // The BOM is tested after XOR because it is encrypted along with the text.
        var skip = plain.Length >= 2 && plain[0] == 0xFF && plain[1] == 0xFE ? 2 : 0;
        return Encoding.Unicode.GetString(plain, skip, plain.Length - skip);
    }

    /// The catalogue from the viewer's data/common folder, merged with the default
    /// extras folder's proface files when both are present. <paramref name="region"/>
    /// is the region bit index; when omitted it is derived from the viewer directory.
    public static Catalog Load(string viewerDir, int? region = null)
    {
        return Load(viewerDir, ProfilePictureExtras.Folder, region);
    }

    /// <see cref="Load(string, int?)"/> against an explicit extras folder (its
    /// viewer/data/common/proface*.txt). A null folder loads the viewer's pair only.
    /// Returns null when the viewer's proface files are missing.
    public static Catalog? Load(string viewerDir, string? extrasDir, int? region = null)
    {
        region ??= PolEnv.AreaIndex(ViewerBuild.RegionOf(viewerDir));
        // Both layouts: <viewerDir>/viewer/data/common/ and <viewerDir>/data/common/.
        var common = new[] { Path.Combine(viewerDir, "viewer", "data", "common"), Path.Combine(viewerDir, "data", "common") }
            .FirstOrDefault(d => File.Exists(Path.Combine(d, "proface0.txt")));
        if (common is null)
        {
            return null;
        }

        var catPath = Path.Combine(common, "proface0.txt");
        var picPath = Path.Combine(common, "proface1.txt");
        if (!(File.Exists(catPath) && File.Exists(picPath)))
        {
            return null;
        }

        string? jpCat = null;
        string? jpPics = null;
        if (extrasDir is not null)
        {
            var jc = Path.Combine(extrasDir, "viewer", "data", "common", "proface0.txt");
            var jp = Path.Combine(extrasDir, "viewer", "data", "common", "proface1.txt");
            if (File.Exists(jc) && File.Exists(jp))
            {
                // The key is the bare file name, the same for base and overlay, not the path.
                jpCat = Decode(File.ReadAllBytes(jc), "proface0.txt");
                jpPics = Decode(File.ReadAllBytes(jp), "proface1.txt");
            }
        }

        return ParseUnion(
            Decode(File.ReadAllBytes(catPath), "proface0.txt"),
            Decode(File.ReadAllBytes(picPath), "proface1.txt"),
            jpCat,
            jpPics,
            region.Value,
            sheet => ProfilePictureSheets.SheetPath(viewerDir, extrasDir, sheet) is not null);
    }

    /// The base catalogue plus the overlay's extras. The overlay is parsed for the
    /// Japan region; categories with new keys and pictures with new ids are appended,
    /// while existing keys and ids keep the base entries. Titles and picture names are
    /// then chosen per key or id from the base text, falling back to the overlay's
    /// when the base one is not usable.
    public static Catalog ParseUnion(string categoriesText, string picsText,
        string? jpCategoriesText, string? jpPicsText, int region, Func<int, bool> sheetOnDisk)
    {
        var baseCat = Parse(categoriesText, picsText, region, sheetOnDisk);
        if (jpCategoriesText is null || jpPicsText is null)
        {
            return baseCat;
        }

        // The overlay is always filtered with the Japan bit, whatever region the base uses.
        var jp = Parse(jpCategoriesText, jpPicsText, PolEnv.AreaIndex(PolRegion.Japan), sheetOnDisk);
        var categories = baseCat.Categories.ToList();
        var keys = categories.Select(c => c.Key).ToHashSet(StringComparer.Ordinal);
        // HashSet.Add returns false for a key already seen, so one pass both skips overlay
        // categories whose keys are already in the base and records new ones.
        categories.AddRange(jp.Categories.Where(c => keys.Add(c.Key)));
        var pictures = baseCat.ProfilePictures.ToList();
        var ids = pictures.Select(p => p.Id).ToHashSet();
        // Same rule by id: base pictures win, and repeated overlay ids are added once.
        pictures.AddRange(jp.ProfilePictures.Where(p => ids.Add(p.Id)));

        // Per-key and per-id name choice across both raw title tables.
        var localTitles = Titles(categoriesText);
        // Names come from the raw tables, not the region-filtered lists, so a category or picture
        // from the overlay can still take a usable base title.
        var jpTitles = Titles(jpCategoriesText);
        // GroupBy keeps the first row per id, because Rows can yield one id more than once.
        var localNames = Rows(picsText).GroupBy(r => r.Id).ToDictionary(g => g.Key, g => g.First().Name);
        var jpNames = Rows(jpPicsText).GroupBy(r => r.Id).ToDictionary(g => g.Key, g => g.First().Name);
        return new Catalog(
            categories.Select(c => c with { Name = Pick(localTitles.GetValueOrDefault(c.Key), jpTitles.GetValueOrDefault(c.Key)) ?? c.Name }).ToList(),
            pictures.Select(p => p with { Name = Pick(localNames.GetValueOrDefault(p.Id), jpNames.GetValueOrDefault(p.Id)) ?? p.Name }).ToList());
    }

    // The local title is taken when usable; otherwise the overlay title, and the
    // local one again when there is no overlay title.
    private static string? Pick(string? local, string? jp) => Usable(local) ? local : jp ?? local;

    // Usable: not blank, not the literal "null", and either plain ASCII or
    // containing at least one ASCII letter.
    private static bool Usable(string? name) => !string.IsNullOrWhiteSpace(name)
        && !name.Trim().Equals("null", StringComparison.OrdinalIgnoreCase)
        && (name.All(c => c <= 127) || name.Any(char.IsAsciiLetter));

    private static Dictionary<string, string> Titles(string categoriesText)
    {
        var titles = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var cols in Lines(categoriesText).Select(l => l.Split('\t')))
        {
            if (cols.Length >= 3)
            {
                // TryAdd keeps the first title for a key; the title is column 0 and the key is
                // column 1.
                titles.TryAdd(cols[1].Trim(), cols[0].Trim());
            }
        }

        return titles;
    }

    /// One picture row: rows have at least 5 tab-separated columns (flag, key, -, sheet,
    /// name[, artist]); a numeric column 3 starts a new sheet and sets the category key.
    private sealed record Row(int Id, string Key, bool On, string Name, string Artist);

    private static IEnumerable<Row> Rows(string picsText)
    {
        var sheet = -1;
        var cell = 0;
        var catKey = "";
        foreach (var cols in Lines(picsText).Select(l => l.Split('\t')))
        {
            if (cols.Length < 5)
            {
                continue;
            }

            if (cols[3].Trim().Length > 0
                && int.TryParse(cols[3].Trim(), out var faceId))
            {
                sheet = faceId;
                cell = 0;
                // The category key comes from the sheet's first row and applies to every cell of
                // that sheet, whatever the later rows hold in column 1.
                catKey = cols[1].Trim();
            }
            else
            {
                cell++;
            }

            // Rows before the first numeric sheet column are skipped, and only cells 0 to 7 are
            // kept; later rows still advance the cell count. For example, a sheet row followed by
            // eight rows gives cells 0 to 7, and the ninth row is dropped.
            if (sheet >= 0 && cell < 8)
            {
                // A picture is on only when column 0 is exactly "1".
                yield return new Row(ProfilePictureSheets.IdOf(sheet, cell), catKey, cols[0].Trim() == "1",
                    cols[4].Trim(), cols.Length > 5 ? cols[5].Trim() : "");
            }
        }
    }

    public static Catalog Parse(string categoriesText, string picsText, int region, Func<int, bool> sheetOnDisk)
    {
        // A category is kept when its region mask has the region's bit set. A picture
        // is offered when its own flag is "1", its category is kept and its sheet exists.
        var categories = new List<Category>();
        foreach (var cols in Lines(categoriesText).Select(l => l.Split('\t')))
        {
            // The region is a bit index: region 3 tests 1 << 3 = 8, so mask 10 (binary 1010) keeps
            // the category for regions 1 and 3. The shift uses only the low five bits of region.
            if (cols.Length >= 3 && int.TryParse(cols[2].Trim(), out var mask) && (mask & (1 << region)) != 0)
            {
                categories.Add(new Category(cols[0].Trim(), cols[1].Trim(), mask));
            }
        }

        var allowed = categories.Select(c => c.Key).ToHashSet(StringComparer.Ordinal);
        var pictures = Rows(picsText)
            .Where(r => r.On && allowed.Contains(r.Key) && sheetOnDisk(ProfilePictureSheets.SheetOf(r.Id)))
            .Select(r => new ProfilePicture(r.Id, r.Name, r.Artist, r.Key))
            .ToList();

        // Categories without any offered picture are dropped.
        var used = pictures.Select(x => x.CategoryKey).ToHashSet(StringComparer.Ordinal);
        return new Catalog(categories.Where(c => used.Contains(c.Key)).ToList(), pictures);
    }

    /// <summary>
    /// Lines are split on '\n' with a trailing '\r' removed, so CRLF and LF text parse alike; empty
    /// lines are dropped.
    /// </summary>
    private static IEnumerable<string> Lines(string text) =>
        text.Split('\n').Select(l => l.TrimEnd('\r')).Where(l => l.Length > 0);

    /// A picker category: its title, key and region mask.
    public sealed record Category(string Name, string Key, int RegionMask);

    /// A picture the picker offers: its id, name, artist and category key.
    public sealed record ProfilePicture(int Id, string Name, string Artist, string CategoryKey);

    /// The catalogue: offered categories and pictures, with lookup by picture id.
    public sealed record Catalog(IReadOnlyList<Category> Categories, IReadOnlyList<ProfilePicture> ProfilePictures)
    {
        private Dictionary<int, ProfilePicture>? _byId;

        /// <summary>
        /// The lookup is built on first use, and the first picture per id wins.
        /// </summary>
        public ProfilePicture? Find(int id) =>
            (_byId ??= ProfilePictures.GroupBy(p => p.Id).ToDictionary(g => g.Key, g => g.First()))
            .GetValueOrDefault(id);

        public bool Offers(int id) => Find(id) is not null;
    }
}

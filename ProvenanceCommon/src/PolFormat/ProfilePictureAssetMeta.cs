/*
 * Builds a map from picture index to crop offset and positive scale out of a JSON object whose
 * property names are decimal indexes. Each bad entry is skipped on its own, while a JSON syntax
 * error empties the whole result.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;

namespace Provenance.Common.PolFormat;

/// <summary>
/// Per-image crop: the placement of the picture inside its frame,
/// as offset + scale. Keyed by the picture's index.
/// </summary>
public sealed record ProfilePictureAssetMeta(double X0, double Y0, double Scale)
{
    /// <summary>index -> crop, from a JSON object keyed by index. Empty on malformed JSON.</summary>
    public static Dictionary<int, ProfilePictureAssetMeta> Parse(string json)
    {
        var outMap = new Dictionary<int, ProfilePictureAssetMeta>();
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
                return outMap;
            foreach (var prop in doc.RootElement.EnumerateObject())
            {
                // NumberStyles.None admits only bare digits, so keys such as "-1", "+2" or " 3"
                // are skipped.
                if (!int.TryParse(prop.Name, NumberStyles.None, CultureInfo.InvariantCulture, out int idx))
                    continue;
                if (prop.Value.ValueKind != JsonValueKind.Object)
                    continue;
                var x0 = Number(prop.Value, "x0");
                var y0 = Number(prop.Value, "y0");
                var scale = Number(prop.Value, "scale");
                // A scale of 0 or below is rejected along with any missing or non-numeric field.
                if (x0 is not { } xx || y0 is not { } yy || scale is not { } s || s <= 0)
                    continue;
                // Keys "1" and "01" both parse to 1, so the later entry overwrites the earlier
                // one.
                outMap[idx] = new ProfilePictureAssetMeta(xx, yy, s);
            }
        }
        catch (JsonException)
        {
            outMap.Clear();
        }
        return outMap;
    }

    /// <summary>
    /// Yields a value only for a JSON number that reads as a finite double.
    /// </summary>
    static double? Number(JsonElement obj, string name) =>
        obj.TryGetProperty(name, out var v)
        && v.ValueKind == JsonValueKind.Number
        && v.TryGetDouble(out var d)
        && double.IsFinite(d)
            ? d
            : null;
}

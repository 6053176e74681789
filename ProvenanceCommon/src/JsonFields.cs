namespace Provenance.Common;

using System.Text.Json;

/// <summary>
/// Defaulting field reads over System.Text.Json elements.
///
/// A field that is missing, or of another kind, gives a default instead of an exception. Reading from an
/// element that is not an object is treated as a missing field.
/// </summary>
internal static class JsonFields
{
    private static bool Has(JsonElement e, string n, out JsonElement v)
    {
        v = default;
        return e.ValueKind == JsonValueKind.Object && e.TryGetProperty(n, out v);
    }

    public static string Str(JsonElement e, string n) =>
        Has(e, n, out JsonElement v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    public static bool Bool(JsonElement e, string n) => Has(e, n, out JsonElement v) && v.ValueKind == JsonValueKind.True;

    public static uint UInt(JsonElement e, string n) => Has(e, n, out JsonElement v) && v.TryGetUInt32(out uint u) ? u : 0u;

    public static long Long(JsonElement e, string n) => Has(e, n, out JsonElement v) && v.TryGetInt64(out long l) ? l : 0L;

    /// <summary>The caller chooses the value returned for a missing field.</summary>
    public static int Int(JsonElement e, string n, int missing) =>
        Has(e, n, out JsonElement v) && v.TryGetInt32(out int i) ? i : missing;

    public static JsonElement Obj(JsonElement e, string n) =>
        Has(e, n, out JsonElement v) && v.ValueKind == JsonValueKind.Object ? v : default;

    /// <summary>
    /// The frame's <c>job</c>. <see cref="Hook.HookJob.Read"/> is valid only on an <see cref="JsonValueKind.Object"/>,
    /// so anything else -- including an explicit <c>null</c> -- yields <see cref="Hook.HookJob.None"/>.
    /// </summary>
    public static Hook.HookJob Job(JsonElement e, string n)
    {
        JsonElement job = Obj(e, n);
        return job.ValueKind == JsonValueKind.Object ? Hook.HookJob.Read(job) : Hook.HookJob.None;
    }

    public static List<T> Arr<T>(JsonElement e, string n, Func<JsonElement, T> item) =>
        Has(e, n, out JsonElement v) && v.ValueKind == JsonValueKind.Array ? v.EnumerateArray().Select(item).ToList() : [];
}

namespace Provenance.Common.Progress;

/// <summary>Byte counts as people read them, 1,024-based, formatted with the invariant
/// culture.</summary>
public static class ByteText
{
    /// <summary>
    /// In kb mode, sizes below a MB round up: 1,025 bytes is (1025 + 1023) / 1024 = 2 KB.
    /// </summary>
    const double KB = 1024;
    const double MB = 1024 * 1024;
    const double GB = 1024.0 * 1024 * 1024;

    /// <summary>The size in GB with the given decimals.</summary>
    public static string Gb(long bytes, int decimals = 1) => $"{GbNumber(bytes, decimals)} GB";

    /// <summary>The number of GB, without the unit.</summary>
    public static string GbNumber(long bytes, int decimals = 1) =>
        Number(bytes / GB, decimals);

    /// <summary>GB or MB with the given decimals; below a MB, whole KB when
    /// <paramref name="kb"/> is asked for, otherwise a fraction of a MB.</summary>
    public static string Size(long bytes, int gbDecimals = 1, int mbDecimals = 1, bool kb = false) => (double)bytes switch
    {
        >= GB => $"{Number(bytes / GB, gbDecimals)} GB",
        >= MB => $"{Number(bytes / MB, mbDecimals)} MB",
        < KB when kb => "less than 1 KB",
        _ when kb => FormattableString.Invariant($"{(bytes + 1023) / 1024} KB"),
        _ => $"{Number(bytes / MB, mbDecimals)} MB",
    };

    /// <summary>The number of MB in the caller's <paramref name="format"/>, without the unit.</summary>
    public static string Mb(long bytes, string format) => (bytes / MB).ToString(format, System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Invariant culture, so 2.5 GB reads "2.5", never "2,5".
    /// </summary>
    static string Number(double value, int decimals) =>
        value.ToString("F" + decimals, System.Globalization.CultureInfo.InvariantCulture);
}

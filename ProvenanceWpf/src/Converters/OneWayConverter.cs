using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Provenance.Wpf.Converters;

public abstract class OneWayConverter : IValueConverter
{
    public abstract object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture);

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>
/// An article's published or updated time in the viewer's wall clock; the
/// time logic itself lives in <see cref="Provenance.Common.Feeds.ArticleTimes.ToLocal"/>.
/// Anything that is not a string passes through, null as an empty string.
/// </summary>
public sealed class ArticleTimesConverter : OneWayConverter
{
    public override object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is string iso
            ? Provenance.Common.Feeds.ArticleTimes.ToLocal(iso)
            : (object?)value ?? "";
}

public sealed class InvertBoolConverter : OneWayConverter
{
    public override object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        !(value is true);
}

public sealed class UpperCaseConverter : OneWayConverter
{
    public override object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        (value as string)?.ToUpper(culture) ?? value ?? "";
}

public sealed class InvertBoolToVisibilityConverter : OneWayConverter
{
    public override object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is true ? Visibility.Collapsed : Visibility.Visible;
}

/// <summary>
/// A timestamp in the viewer's wall clock. A <see cref="DateTime"/> with no
/// kind is treated as UTC, not shifted as if it were already local.
/// </summary>
public sealed class LocalTimeConverter : OneWayConverter
{
    public override object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        DateTimeOffset? at = value switch
        {
            DateTimeOffset o => o,
            DateTime d => new DateTimeOffset(d.Kind == DateTimeKind.Unspecified ? d : d.ToUniversalTime(), TimeSpan.Zero),
            _ => null,
        };
        if (at is not { } utc) return "";
        var local = utc.ToLocalTime();
        return local.ToString("d MMM yyyy", CultureInfo.CurrentCulture)
            + ", " + local.ToString("t", CultureInfo.CurrentCulture);
    }
}

/// <summary>Collapses what is null or a blank string; the parameter "invert" flips it.</summary>
public sealed class NullToVisibilityConverter : OneWayConverter
{
    public override object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        var empty = value is string s ? string.IsNullOrWhiteSpace(s) : value is null;
        if (string.Equals(parameter as string, "invert", StringComparison.OrdinalIgnoreCase)) empty = !empty;
        return empty ? Visibility.Collapsed : Visibility.Visible;
    }
}

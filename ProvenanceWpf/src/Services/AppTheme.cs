using System.Text.Json;
using System.Windows;
using Serilog;

namespace Provenance.Wpf.Services;

/// <summary>
/// The app's colour themes: one resource dictionary each, Themes/theme-{name}.xaml, of which
/// App.xaml merges the first and <see cref="Apply"/> swaps in another.
/// </summary>
public static class AppTheme
{
    /// <summary>The theme names, as the settings keep them; the first is the default.</summary>
    public static readonly string[] Names = ["dark", "light"];

    /// <summary>Raised on the UI thread after a theme has been put in place.</summary>
    public static event Action? Changed;

    /// <summary>A saved name as one of <see cref="Names"/>: an unknown or missing one is the default.</summary>
    public static string Normalise(string? name) =>
        Names.FirstOrDefault(n => string.Equals(n, name?.Trim(), StringComparison.OrdinalIgnoreCase)) ?? Names[0];

    /// <summary>
    /// The theme the settings file names, read before the settings service exists so the first
    /// window already opens in it. A missing or unreadable file gives the default.
    /// </summary>
    public static string FromSettingsFile(string path)
    {
        try
        {
            if (!File.Exists(path)) return Names[0];
            using var json = JsonDocument.Parse(File.ReadAllText(path));
            return Normalise(json.RootElement.TryGetProperty("Theme", out var theme) && theme.ValueKind == JsonValueKind.String
                ? theme.GetString() : null);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            Log.Warning(ex, "Couldn't read the theme from the settings, using the default one");
            return Names[0];
        }
    }

    /// <summary>Replaces the merged theme dictionary of the app's resources with this theme's.</summary>
    public static void Apply(string? name)
    {
        if (Application.Current is not { } app) return;
        var theme = Normalise(name);
        var merged = app.Resources.MergedDictionaries;
        var next = new ResourceDictionary { Source = new Uri($"/Provenance;component/Themes/theme-{theme}.xaml", UriKind.Relative) };
        var at = merged.ToList().FindIndex(d => d.Source?.OriginalString.Contains("/Themes/theme-", StringComparison.Ordinal) == true);
        if (at >= 0) merged[at] = next;
        else merged.Add(next);
        Log.Information("Theme {Theme}", theme);
        Changed?.Invoke();
    }
}

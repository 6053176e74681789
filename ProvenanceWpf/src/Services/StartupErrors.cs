using System;
using System.Windows;

namespace Provenance.Wpf.Services;

/// <summary>
/// Shows start-up errors as the app's own card, with a plain message box
/// falling back if the card cannot be shown.
/// </summary>
public static class StartupErrors
{
    /// <param name="boxText">The message box's own text; otherwise <paramref name="text"/> is used.</param>
    public static void Show(string title, string text, bool offerLogs, string? boxText = null)
    {
        try
        {
            WpfDialogs.Default.Error(title, text, offerLogs);
        }
        catch (Exception ex)
        {
            // Logged first, so the failure is kept even if the message box throws too.
            Serilog.Log.Error(ex, "The start-up error card could not be shown");
            // The plain box has no logs option; a null boxText reuses the card text.
            MessageBox.Show(boxText ?? text, "Provenance", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}

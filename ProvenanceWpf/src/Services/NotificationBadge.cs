using System.Globalization;

namespace Provenance.Wpf.Services;

/// <summary>The count the taskbar button and the tray icon show: unread messages and what waits for an answer.</summary>
public static class NotificationBadge
{
    public static int Count(int unread, int pendingAnswers) => unread + pendingAnswers;

    /// <summary>What the badge reads: nothing at none, the count up to 9, then "9+".</summary>
    public static string Label(int count) =>
        count <= 0 ? "" : count > 9 ? "9+" : count.ToString(CultureInfo.InvariantCulture);

    /// <summary>The taskbar button's description of the count; empty at none.</summary>
    public static string Description(int count) =>
        count <= 0 ? "" : count == 1 ? "1 notification" : $"{count} notifications";
}

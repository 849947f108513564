namespace WELVALIX.Core.UI;

/// <summary>
/// Visibility / colour / text derivation for the ribbon notification badge.
/// Pure functions, no UI types — the host maps the colour hex into a brush
/// at its presentation boundary.
/// </summary>
public static class NotificationBadge
{
    /// <summary>Visible whenever there's at least one unread notification.</summary>
    public static bool Visible(int unreadCount) => unreadCount > 0;

    /// <summary>Amber for warnings, red for errors, blue otherwise.</summary>
    public static string ColourHex(NotificationSeverity severity) => severity switch
    {
        NotificationSeverity.Warning => "#FFAA00",
        NotificationSeverity.Error => "#FF2222",
        _ => "#2288FF"
    };

    /// <summary>The unread count, clamped to "9+" above 9.</summary>
    public static string Text(int unreadCount) => unreadCount > 9 ? "9+" : unreadCount.ToString();
}

/*
 * Notification levels, from Info through Warning up to Error.
 */
namespace WELVALIX.Core.UI;

public enum NotificationSeverity { Info, Warning, Error }

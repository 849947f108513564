/*
 * Keeps an ordered, in-memory feed of notifications that widgets post to and dismiss from, shared
 * through one static instance. Post appends entries and nothing removes them; dismissal only sets
 * a flag. The unread count, the newest-first list and the highest severity are therefore
 * recomputed from the undismissed entries on every read. Every change raises Changed synchronously
 * on the calling thread after the state is updated, so a handler reading the service sees the new
 * values.
 */
namespace WELVALIX.Core.UI;

/// <summary>
/// A single notification: timestamp, severity, source, message, and an optional
/// action invoked when the entry is activated.
/// </summary>
public sealed class Notification
{
    public Notification(NotificationSeverity severity, string source, string message,
        Action? onActivate = null)
    {
        // The time is taken in UTC when the entry is constructed, so Post stamps it at the moment
        // of posting.
        Timestamp = DateTime.UtcNow;
        Severity = severity;
        Source = source;
        Message = message;
        OnActivate = onActivate;
    }

    public DateTime Timestamp { get; }
    public NotificationSeverity Severity { get; }
    public string Source { get; }
    public string Message { get; }

    /// <summary>
    /// <c>true</c> once the entry has been explicitly dismissed or cleared. The badge
    /// count and panel contents only ever look at entries where this is <c>false</c>.
    /// </summary>
    public bool Dismissed { get; internal set; }

    /// <summary>
    /// Invoked by the widget when the panel entry is clicked. <c>null</c> for
    /// informational entries with nothing to act on.
    /// </summary>
    public Action? OnActivate { get; }
}

/// <summary>
/// Notification feed shared by every ribbon widget that needs to surface a transient
/// error or status message.
///
/// The service itself is pure state — posting, dismissing, exposing the lists.
/// <see cref="Changed"/> is the one event renderers subscribe to.
/// </summary>
public sealed class NotificationService
{
    /// <summary>
    /// Process-wide shared instance, so the badge and the panel see the same feed.
    /// </summary>
    public static NotificationService Instance { get; } = new();

    /// <summary>
    /// Only Post adds to the list, always at the end, so list order is posting order. Nothing
    /// removes entries, so the list grows for as long as the service lives.
    /// </summary>
    private readonly List<Notification> _notifications = new();

    public IReadOnlyList<Notification> Notifications => _notifications;

    /// <summary>
    /// Count of notifications that have not yet been explicitly dismissed/cleared —
    /// what the badge shows.
    /// </summary>
    public int UnreadCount => _notifications.Count(n => !n.Dismissed);

    /// <summary>
    /// Because entries are appended, reversing the undismissed entries gives newest first. The
    /// query is deferred, so it reflects the list as it is when enumerated.
    /// </summary>
    public IEnumerable<Notification> UndismissedNewestFirst => _notifications
        .Where(n => !n.Dismissed).Reverse();

    /// <summary>
    /// Highest severity among entries that have not yet been dismissed.
    /// <see cref="NotificationSeverity.Info"/> when there are none.
    /// </summary>
    public NotificationSeverity HighestSeverity
    {
        get
        {
            var live = _notifications.Where(n => !n.Dismissed);
            // Max compares the enum values, so the result follows the severities' underlying
            // numeric order. The Any check avoids Max throwing on an empty sequence.
            return live.Any() ? live.Max(n => n.Severity) : NotificationSeverity.Info;
        }
    }

    /// <summary>
    /// Fires after the notification list or any entry's <see cref="Notification.Dismissed"/>
    /// state changes (post/dismiss/clear).
    /// </summary>
    public event Action? Changed;

    /// <summary>
    /// Record a new notification, append it to the feed, and fire
    /// <see cref="Changed"/>.
    /// </summary>
    /// <param name="onActivate">Invoked by the panel widget when the entry is clicked. Omit for informational entries.</param>
    public Notification Post(NotificationSeverity severity, string source, string message,
        Action? onActivate = null)
    {
        var notification = new Notification(severity, source, message, onActivate);
        _notifications.Add(notification);
        // An exception thrown by a Changed handler propagates out of Post after the entry has
        // already been added.
        Changed?.Invoke();
        return notification;
    }

    /// <summary>
    /// Mark an entry dismissed: it leaves the badge count and the panel list. The
    /// entry itself is kept in <see cref="Notifications"/> for history.
    /// </summary>
    public void Dismiss(Notification notification)
    {
        // Changed fires on every call, including one for an entry that was already dismissed.
        notification.Dismissed = true;
        Changed?.Invoke();
    }

    /// <summary>
    /// Mark every entry dismissed (e.g. the panel's "Clear" action). Entries are
    /// kept in <see cref="Notifications"/> for history; only dismissed == false
    /// entries count towards the badge and the panel list.
    /// </summary>
    public void DismissAll()
    {
        // Entries already dismissed are simply set again, and Changed fires once for the whole
        // batch, not once per entry.
        foreach (Notification notification in _notifications) notification.Dismissed = true;
        Changed?.Invoke();
    }
}

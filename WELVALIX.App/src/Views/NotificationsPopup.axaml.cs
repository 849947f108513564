/*
 * Fills the popup with one row per undismissed notification from a bound service, newest first,
 * and handles the header drag, close and dismiss-all actions. Bind must be called after
 * construction, because it stores the service and builds the list, which stays empty until then.
 * Each notification becomes either a plain panel or, if it has an activation callback, a clickable
 * button. Clicking that button closes the popup, then queues the callback.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using WELVALIX.Core.UI;

namespace WELVALIX.App.Views;

public partial class NotificationsPopup : Window
{
    /// <summary>
    /// Stays null until Bind is called, and while it is null, PopulateList and OnDismissAll skip
    /// the service.
    /// </summary>
    private WELVALIX.Core.UI.NotificationService? _service;

    public NotificationsPopup()
    {
        InitializeComponent();
    }

    public void Bind(WELVALIX.Core.UI.NotificationService service)
    {
        _service = service;
        PopulateList();
    }

    private void PopulateList()
    {
        if (_service is null) return;
        // Clearing first means a repeated Bind rebuilds the rows instead of appending duplicates.
        NotificationsList.Children.Clear();
        foreach (WELVALIX.Core.UI.Notification n in _service.UndismissedNewestFirst)
        {
            NotificationsList.Children.Add(BuildRow(n));
        }
    }

    private Control BuildRow(WELVALIX.Core.UI.Notification n)
    {
        // Any severity not listed falls back to the same colour as Info.
        string sevColor = n.Severity switch
        {
            WELVALIX.Core.UI.NotificationSeverity.Info => "#2288FF",
            WELVALIX.Core.UI.NotificationSeverity.Warning => "#FFAA00",
            WELVALIX.Core.UI.NotificationSeverity.Error => "#FF2222",
            _ => "#2288FF",
        };
        var stack = new StackPanel();
        stack.Children.Add(new TextBlock
        {
            Text = $"[{n.Severity}] {n.Source}",
            Foreground = new SolidColorBrush(Color.Parse(sevColor)),
            FontWeight = FontWeight.Bold,
            FontSize = 12
        });
        stack.Children.Add(new TextBlock
        {
            Text = n.Message,
            Foreground = Brushes.White,
            FontSize = 13,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Avalonia.Thickness(0, 4, 0, 0)
        });
        stack.Children.Add(new TextBlock
        {
            Text = n.Timestamp.ToLocalTime().ToString("HH:mm:ss"),
            Foreground = new SolidColorBrush(Color.Parse("#888888")),
            FontSize = 10,
            Margin = new Avalonia.Thickness(0, 2, 0, 0)
        });

        if (n.OnActivate is null)
        {
            // The border brush is set but the thickness is zero, so only actionable rows get a
            // visible severity outline.
            return new Border
            {
                BorderBrush = new SolidColorBrush(Color.Parse(sevColor)),
                BorderThickness = new Avalonia.Thickness(0, 0, 0, 0),
                Background = new SolidColorBrush(Color.Parse("#222222")),
                Padding = new Avalonia.Thickness(10),
                CornerRadius = new Avalonia.CornerRadius(4),
                Child = stack
            };
        }

        stack.Children.Add(new TextBlock
        {
            Text = "Click to review",
            Foreground = new SolidColorBrush(Color.Parse(sevColor)),
            FontStyle = FontStyle.Italic,
            FontSize = 11,
            Margin = new Avalonia.Thickness(0, 6, 0, 0)
        });

        var action = new Button
        {
            Name = "ActionRow",
            Classes = { "toolbar" },
            Background = new SolidColorBrush(Color.Parse("#222222")),
            BorderBrush = new SolidColorBrush(Color.Parse(sevColor)),
            BorderThickness = new Avalonia.Thickness(1),
            CornerRadius = new Avalonia.CornerRadius(4),
            Padding = new Avalonia.Thickness(10),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            Cursor = new global::Avalonia.Input.Cursor(global::Avalonia.Input.StandardCursorType.Hand),
            Content = stack
        };
        action.Click += (_, _) =>
        {
            // The callback is queued on the UI thread rather than called inline, so it runs after
            // this click handler, including Close, has returned.
            var handler = n.OnActivate;
            Close();
            if (handler is not null)
            {
                Avalonia.Threading.Dispatcher.UIThread.Post(handler);
            }
        };
        return action;
    }

    private void OnDismissAll(object? sender, RoutedEventArgs e)
    {
        // Dismissal goes through the shared service, and the list is not rebuilt because the
        // window closes straight after.
        _service?.DismissAll();
        Close();
    }

    private void OnClose(object? sender, RoutedEventArgs e)
    {
        Close();
    }

    private void OnHeaderPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only a left-button press starts the window drag, and other buttons are ignored.
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            BeginMoveDrag(e);
        }
    }
}

// The logo's badge counts active notifications and opens the popup; a row runs its action,
// close keeps the notifications, dismiss all clears the badge. The visible logo carries the
// app-options menu; the daily-check toggle is saved, and "check for updates now" says it could not
// reach the update server while the check at start stays silent.
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Avalonia.VisualTree;
using WELVALIX.App.Views;
using WELVALIX.Core.Settings;
using WELVALIX.Core.UI;

namespace WELVALIX.Tests.Settings;

[Collection(TempRootCollection.Collection)]
public sealed class NotificationAndLogoTests
{
    /// <summary>
    /// The badge is clicked through headless mouse events at a point inside it, translated to
    /// window coordinates; the popup must then be the window's only owned window.
    /// </summary>
    private static NotificationsPopup OpenPopup(MainWindow main, Border badge)
    {
        var at = badge.TranslatePoint(new Point(8, 8), main)!.Value;
        main.MouseDown(at, MouseButton.Left);
        main.MouseUp(at, MouseButton.Left);
        Dispatcher.UIThread.RunJobs();
        return Assert.IsType<NotificationsPopup>(Assert.Single(main.OwnedWindows));
    }

    [AvaloniaFact]
    public void BadgeCountsActiveNotificationsAndThePopupActsOnThem()
    {
        var service = NotificationService.Instance;
        // The notification service is a singleton, so anything left by other tests is dismissed
        // first.
        service.DismissAll();
        using var root = new TempRoot();
        var main = root.OpenMainWindow();
        try
        {
            // The last top-right item is the logo; with no notifications, its badge is hidden.
            var badge = TempRoot.TopRight(main)[^1].GetLogicalDescendants().OfType<Border>().Single(b => b.Name == "LogoBadge");
            Assert.False(badge.IsVisible);
            var activated = 0;
            service.Post(NotificationSeverity.Info, "Test", "first");
            // Only the second notification has an action, and the counter records each run of it.
            service.Post(NotificationSeverity.Warning, "Test", "second", () => activated++);
            Dispatcher.UIThread.RunJobs();
            Assert.True(badge.IsVisible);
            Assert.Equal("2", ((TextBlock)badge.Child!).Text);

            // Clicking the action row runs the action once and closes the popup.
            TempRoot.Click(OpenPopup(main, badge).GetVisualDescendants().OfType<Button>().Single(b => b.Name == "ActionRow"));
            Assert.Equal(1, activated);
            Assert.Empty(main.OwnedWindows);

            // The close button closes the popup only; both notifications stay unread.
            TempRoot.Click(OpenPopup(main, badge).GetVisualDescendants().OfType<Button>().Single(b => Equals(b.Content, "✕")));
            Assert.Equal(2, service.UnreadCount);

            // Dismiss all sets the count to zero and hides the badge.
            TempRoot.Click(OpenPopup(main, badge).FindControl<Button>("DismissAllBtn")!);
            Assert.Equal(0, service.UnreadCount);
            Assert.False(badge.IsVisible);
        }
        finally
        {
            // Notifications are cleared on the way out, since the singleton outlives the test.
            service.DismissAll();
            main.Close();
        }
    }

    [AvaloniaFact]
    public async Task LogoMenuTogglesTheDailyCheckAndACheckNowSaysTheServerIsOutOfReach()
    {
        using var root = new TempRoot();
        var main = root.OpenMainWindow();
        try
        {
            var menu = TempRoot.TopRight(main)[^1].ContextMenu!;
            var items = menu.Items.OfType<MenuItem>().ToDictionary(i => i.Name!);
            // The logo's context menu holds exactly these three named items.
            Assert.Equal(["CheckForUpdatesNowMenuItem", "DailyUpdateCheckMenuItem", "AboutEpicMenuItem"], items.Keys);

            TempRoot.Click(items["DailyUpdateCheckMenuItem"]);
            // One click from the default turns the daily check off, and the file stores that as
            // "No".
            Assert.Equal("No", SystemSettings.Load(root.SettingsFile).General.CheckWebsiteForUpdate);

            TempRoot.Click(items["CheckForUpdatesNowMenuItem"]);
            // The check runs in the background, so the test polls for the popup for up to 300 × 50
            // ms = 15 s.
            for (var i = 0; i < 300 && main.OwnedWindows.Count == 0; i++)
                await Task.Delay(50);
            var popup = Assert.Single(main.OwnedWindows);
            var text = popup.GetLogicalDescendants().OfType<TextBlock>().First().Text;
            Assert.StartsWith("Could not reach the update server.", text);
            // A failed check leaves the last-check date empty.
            Assert.Equal("", SystemSettings.Load(root.SettingsFile).General.DateOfLastUpdateCheck);
            popup.Close();
        }
        finally
        {
            main.Close();
        }
    }
}

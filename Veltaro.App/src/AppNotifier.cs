using System;
using Microsoft.Windows.AppNotifications;
using Microsoft.Windows.AppNotifications.Builder;
using Veltaro.Sessions;

namespace Veltaro.App;

/// <summary>
/// Posts the scene's code-built notices via Windows App Notifications.
/// Tapping the offer-milestone notice, or its button, opens the panel.
/// Any other tap only dismisses the notice.
/// </summary>
internal sealed class AppNotifier
{
    /// <summary>
    /// Receives one line per event: the UTC timestamp in round-trip format, then a marker such as
    /// NOTIFY_POSTED or NOTIFY_FAILED.
    /// </summary>
    private readonly Action<string> log;
    private readonly bool registered;

    /// <summary>
    /// When openPanel is null, taps still arrive and are ignored.
    /// </summary>
    public AppNotifier(Action<string> log, Action? openPanel = null)
    {
        this.log = log;
        try
        {
            AppNotificationManager manager = AppNotificationManager.Default;
            // Subscribe before Register so a tap that launched the process is not lost between the
            // two calls.
            manager.NotificationInvoked += (_, args) =>
            {
                if (args.Arguments.TryGetValue("action", out var action) && action == "openPanel")
                    openPanel?.Invoke();
            };
            manager.Register();
            // Set only once Register has returned, so a failure leaves every later post skipped
            // instead of thrown.
            registered = true;
        }
        catch (Exception ex)
        {
            log($"{DateTimeOffset.UtcNow:O} NOTIFY_UNAVAILABLE {ex.GetType().Name} {ex.Message}");
        }
    }

    /// Delivers only when the notification setting reads as enabled, and never
    /// after an exception. The setting is read again for each post, so turning
    /// notifications off in Settings stops the next one.
    private bool Allowed
    {
        get
        {
            // Registration failed in the constructor, so asking the manager would only throw
            // again.
            if (!registered) return false;
            try { return AppNotificationManager.Default.Setting == AppNotificationSetting.Enabled; }
            catch (Exception) { return false; }
        }
    }

    public void Post(Notice notice)
    {
        // A null notice is dropped silently, with no log line.
        if (notice == null) return;
        if (!NotificationRules.MayPost(Allowed))
        {
            log($"{DateTimeOffset.UtcNow:O} NOTIFY_SKIPPED {notice.Identifier}");
            return;
        }
        try
        {
            var notification = new AppNotificationBuilder()
                .AddText(notice.Title)
                .AddText(notice.Body);
            // Tapping the offer-milestone notice opens the panel. Its button offers
            // the same action.
            if (notice.Kind == NoticeKind.OfferMilestone)
                notification
                    .AddArgument("action", "openPanel")
                    .AddButton(new AppNotificationButton("Open Veltaro").AddArgument("action", "openPanel"));
            var built = notification.BuildNotification();
            // The tag must be 64 characters or fewer.
            built.Tag = notice.Identifier.Length <= 64 ? notice.Identifier : notice.Identifier[..64];
            built.Group = NotificationRules.Group(notice.Kind);
            AppNotificationManager.Default.Show(built);
            log($"{DateTimeOffset.UtcNow:O} NOTIFY_POSTED {notice.Identifier}");
        }
        catch (Exception ex)
        {
            // Logs only the exception type, not the message, unlike the constructor's log line.
            log($"{DateTimeOffset.UtcNow:O} NOTIFY_FAILED {notice.Identifier} {ex.GetType().Name}");
        }
    }
}

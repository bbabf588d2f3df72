/*
 * Builds BoneLib notifications with a message, type and popup length and sends them through
 * Notifier.Send. The title is always shown on the popup, and it is "Animated Name" when the caller
 * gives none. The stored Copied and NotInServer notices are meant for Notify(Notification).
 */
using BoneLib.Notifications;

namespace AnimatedName.Utilities;

public static class Notifications
{
    public static void Notify(Notification notification)
    {
        // Only the message text, type and popup length are reused; any title on the given
        // notification is replaced by the default.
        NotifyInternal(notification.Message.Text!, null, notification.Type, notification.PopupLength);
    }

    public static void Notify(string message, string title = null, float duration = 2f)
    {
        NotifyInternal(message, title, NotificationType.Information, duration);
    }

    public static void NotifyWarning(string message, string title = null, float duration = 2f)
    {
        NotifyInternal(message, title, NotificationType.Warning, duration);
    }

    public static void NotifyError(string message, string title = null, float duration = 2f)
    {
        NotifyInternal(message, title, NotificationType.Error, duration);
    }

    public static void NotifySuccess(string message, string title = null, float duration = 2f)
    {
        NotifyInternal(message, title, NotificationType.Success, duration);
    }
    
    private static void NotifyInternal(string message, string title, NotificationType type, float duration)
    {
        title ??= "Animated Name";
        
        Notifier.Send(new Notification
        {
            Title = title,
            Message = message,
            Type = type,
            ShowTitleOnPopup = true,
            PopupLength = duration
        });
    }
    
    /// <summary>
    /// Sets no PopupLength, so Notify passes on whatever the Notification holds by default.
    /// </summary>
    public static readonly Notification Copied = new Notification()
        {Message = "Copied to clipboard!", Type = NotificationType.Success};

    public static readonly Notification NotInServer = new Notification()
        {Message = "You are not in a server.", Type = NotificationType.Error};
}

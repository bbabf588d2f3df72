/*
 * Stand-in for BoneLib's safe delegate calls and its notifications: the game library can't be had
 * here. A notification is printed to the console instead of popping up in the game.
 */
namespace BoneLib
{
    public static class Extensions
    {
        /// <summary>
        /// Runs the action if there is one; an exception it throws is logged, not passed on.
        /// </summary>
        public static void InvokeActionSafe(this Action action)
        {
            try
            {
                action?.Invoke();
            }
            catch (Exception exception)
            {
                Console.WriteLine($"[BoneLib] [Error] {exception}");
            }
        }

        public static void InvokeActionSafe<T>(this Action<T> action, T param)
        {
            try
            {
                action?.Invoke(param);
            }
            catch (Exception exception)
            {
                Console.WriteLine($"[BoneLib] [Error] {exception}");
            }
        }
    }
}

namespace BoneLib.Notifications
{
    public enum NotificationType
    {
        Information,
        Warning,
        Error,
        Success
    }

    public sealed class NotificationText
    {
        public NotificationText(string text) => Text = text;

        public string Text { get; }

        public static implicit operator NotificationText(string text) => new NotificationText(text);
    }

    public sealed class Notification
    {
        public string Title { get; set; }
        public NotificationText Message { get; set; }
        public NotificationType Type { get; set; }
        public bool ShowTitleOnPopup { get; set; }
        public float PopupLength { get; set; } = 2f;
    }

    public static class Notifier
    {
        public static void Send(Notification notification) =>
            Console.WriteLine($"[Notification] [{notification.Type}] {(notification.ShowTitleOnPopup ? notification.Title + ": " : "")}{notification.Message?.Text}");
    }
}

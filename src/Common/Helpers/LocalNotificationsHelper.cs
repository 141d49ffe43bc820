using System.Collections.Generic;
using Plugin.LocalNotifications;

namespace fenravio.Common.Helpers
{
    /// <summary>
    /// Shows a push notification that arrived while the app runs as a local notification.
    /// </summary>
    public static class LocalNotificationsHelper
    {
        /// <summary>
        /// Id 0 is the cart reminder (CartNotification), so notifications shown here count up from 1.
        /// </summary>
        private static int _lastNotificationId;

        /// <summary>
        /// The local notification carries only the title and body; headerData and additionalData
        /// (type, product and outlet keys) have no place in it.
        /// </summary>
        public static void ShowNotification(string title, string body, Dictionary<string, object> headerData, Dictionary<string, string> additionalData)
        {
            _lastNotificationId++;
            CrossLocalNotifications.Current.Show(title, body, _lastNotificationId);
        }
    }
}

/*
 * Turns an incoming OneSignal push notification into a local notification. It takes the title and
 * body from the payload, copies a type value into a header dictionary and four known fields into a
 * string dictionary, then hands all four to LocalNotificationsHelper.ShowNotification.
 */
using Com.OneSignal.Abstractions;
using System.Collections.Generic;

namespace fenravio
{
    public class OneSignal_Definitions
    {
        public static void HandleNotification(OSNotification notification)
        {
            // Header values keep their original object type, while additionalData values are
            // stored as strings.
            Dictionary<string, object> headerData = new Dictionary<string, object>();
            Dictionary<string, string> additionalData = new Dictionary<string, string>();

            string messageBody = notification.payload.body;
            string messageTitle = notification.payload.title;
            // With no additional data, both dictionaries stay empty and only the title and body
            // are shown.
            if (notification.payload.additionalData != null)
            {
                object typeName = null;

                // "Type" wins over "type"; either is stored under "Type", so {"type":"offer"}
                // yields headerData {"Type":"offer"}.
                notification.payload.additionalData.TryGetValue("Type", out typeName);
                if(typeName == null)
                {
                    notification.payload.additionalData.TryGetValue("type", out typeName);
                }
                if (typeName != null)
                {
                    headerData.Add("Type", typeName);
                }

                object productID = null;
                notification.payload.additionalData.TryGetValue("productID", out productID);
                object outletName = null;
                notification.payload.additionalData.TryGetValue("outletName", out outletName);
                object outletCity = null;
                notification.payload.additionalData.TryGetValue("outletCity", out outletCity );
                object outletLocation = null;
                notification.payload.additionalData.TryGetValue("outletLocation", out outletLocation);

                // Keys that are missing or null are left out, and values are converted with
                // ToString, so a numeric productID of 42 becomes "42".
                if (productID != null)
                    additionalData.Add("productID", productID.ToString());
                if (outletName != null)
                    additionalData.Add("outletName", outletName.ToString());
                if (outletCity != null)
                    additionalData.Add("outletCity", outletCity.ToString());
                if (outletLocation != null)
                    additionalData.Add("outletLocation", outletLocation.ToString());
            }
            // This runs whether or not additional data was present.
            fenravio.Common.Helpers.LocalNotificationsHelper.ShowNotification(messageTitle, messageBody, headerData, additionalData);
        }
    }
}

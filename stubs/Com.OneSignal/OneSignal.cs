// Stand-in for the Com.OneSignal package: the push-notification setup; a notification given to the stand-in phone (`notify JSON`) reaches the app's received handler.
using System;
using System.Collections.Generic;
using Com.OneSignal.Abstractions;
using Newtonsoft.Json.Linq;

namespace Com.OneSignal
{
	public class OneSignal
	{
		public static OneSignal Current { get; } = new OneSignal();

		Action<OSNotification> _notificationReceived;

		/// <summary>
		/// The app id is ignored here, unlike the real package, which uses it to set up push
		/// notifications.
		/// </summary>
		public OneSignal StartInit(string appId)
		{
			return this;
		}

		public OneSignal InFocusDisplaying(OSInFocusDisplayOption option)
		{
			return this;
		}

		public OneSignal HandleNotificationReceived(Action<OSNotification> handler)
		{
			_notificationReceived = handler;
			return this;
		}

		public void EndInit()
		{
			Phone.Phone.NotificationHandler = Receive;
		}

		// {"title": .., "body": .., "additionalData": {..}}
		void Receive(string json)
		{
			var message = JObject.Parse(json);
			var payload = new OSNotificationPayload
			{
				title = (string)message["title"],
				body = (string)message["body"]
			};
			if (message["additionalData"] is JObject data)
			{
				foreach (var pair in data)
					payload.additionalData[pair.Key] = pair.Value is JValue value ? value.Value : pair.Value.ToString();
			}
			_notificationReceived?.Invoke(new OSNotification { payload = payload });
		}
	}
}

namespace Com.OneSignal.Abstractions
{
	public enum OSInFocusDisplayOption
	{
		None
	}

	public class OSNotification
	{
		public OSNotificationPayload payload;
	}

	public class OSNotificationPayload
	{
		public string title;
		public string body;
		public Dictionary<string, object> additionalData = new Dictionary<string, object>();
	}
}

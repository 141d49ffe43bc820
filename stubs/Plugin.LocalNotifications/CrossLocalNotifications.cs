// Stand-in for the Plugin.LocalNotifications package: a local notification is printed on the stand-in phone's output.
namespace Plugin.LocalNotifications
{
	public static class CrossLocalNotifications
	{
		public static ILocalNotifications Current { get; } = new PhoneLocalNotifications();
	}

	public interface ILocalNotifications
	{
		void Show(string title, string body, int id);
	}

	class PhoneLocalNotifications : ILocalNotifications
	{
		public void Show(string title, string body, int id)
		{
			Phone.Phone.Print("[notification " + id + "] " + title + ": " + body);
		}
	}
}

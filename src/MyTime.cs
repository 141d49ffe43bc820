/*
 * Supplies an app clock and a delayed cart reminder. LocalTime.Initialize fetches a timestamp and
 * a UTC offset from a web time service, falling back to the device clock, then starts a stopwatch.
 * Time adds the elapsed stopwatch time to that start, so Initialize must finish before Time is
 * read. CartNotification, when the cart total is positive at the start, checks that clock every
 * ten minutes. Unless cancelled, it shows a local notification once 23 hours have passed since the
 * given start time.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Plugin.LocalNotifications;
using System.Threading;
using Parse;
using Microsoft.AppCenter.Crashes;

namespace fenravio
{
    public static class LocalTime
    {
        public static DateTimeOffset Time
        {
            get { return _initialTime.Add(_stopwatch.Elapsed); }
        }
        static string _timeUrl = "https://api.timezonedb.com/?zone=Asia%2FDubai&format=json&key=YOUR_TIMEZONEDB_API_KEY";
        static DateTimeOffset _initialTime;
        static Stopwatch _stopwatch;

        /// <summary>
        /// Defaults to four hours and is replaced by the service's gmtOffset, which is given in
        /// seconds.
        /// </summary>
        public static TimeSpan Offset = TimeSpan.FromHours(4);

        public static string NonMilitaryTimeFormat(TimeSpan time)
        {
            DateTime date = DateTime.Today;
            date = date.Add(time);

            // For example, a TimeSpan of 14:05 formats as "02:05 PM".
            return date.ToString("hh:mm tt", CultureInfo.InvariantCulture);
        }

        public static async Task Initialize()
        {
            using (var client = new HttpClient())
            {
                try
                {
                    client.Timeout = TimeSpan.FromSeconds(5);
                    var result = await client.GetStringAsync(_timeUrl);
                    var jResult = JObject.Parse(result);
                    int timestamp = (int)jResult["timestamp"];
                    Offset = TimeSpan.FromSeconds((int)jResult["gmtOffset"]);
                    // A timestamp below 500000 is not used and the device clock is taken instead,
                    // although Offset already holds the fetched value at that point.
                    if (timestamp < 500000)
                    {
                        _initialTime = DateTimeOffset.Now;
                        return;
                    }

                    // The epoch is built in the fetched offset before the seconds are added; for
                    // example, gmtOffset 14400 yields an instant shown at +04:00.
                    var epoch = new DateTimeOffset(1970, 1, 1, 0, 0, 0, 0, Offset);
                    epoch = epoch.AddSeconds(timestamp);
                    _initialTime = epoch;
                }
                catch
                {
                    _initialTime = DateTimeOffset.Now;
                }
                finally
                {
                    // Runs after both success and failure, so the stopwatch exists once Initialize
                    // has completed.
                    _stopwatch = new Stopwatch();
                    _stopwatch.Start();
                }
            }
        }
    }

    public static class CartNotification
    {

        public static  async void ExecuteCartNotificationService(CancellationTokenSource CartNotificationToken, DateTime StartTime)
        {

            if (Common.Objects.Cart.Instance.ProductTotalPrice > decimal.Zero)
            {
                // Polls every TimeFrame and exits early on cancellation; Math.Abs makes a
                // StartTime in the future count toward the hours as well.
                while (!CartNotificationToken.IsCancellationRequested && Math.Abs((LocalTime.Time.DateTime- StartTime).TotalHours) < HoursToWait)
                {
                    await Task.Delay(TimeFrame);

                }
                if (!CartNotificationToken.IsCancellationRequested)
                {
                    string title = "Hello " + ParseUser.CurrentUser.Get<string>("FirstName");
                    string body = "You still have items pending in your cart. Click here to buy";
                    CrossLocalNotifications.Current.Show(title, body,0);
                }

            }




        }


        static readonly int HoursToWait = 23;
        /// <summary>
        /// 10 × 60 × 1000 ms, which is ten minutes between checks.
        /// </summary>
        static readonly int TimeFrame = 10*60*1000;

    }
}

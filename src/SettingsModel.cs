/*
 * Loads the remote Settings object through Parse and copies its values into static fields here and
 * on MyDevice. GetVersionFromRemote returns the version number. It returns -1 when offline or when
 * every attempt fails, and -2 when maintenance is flagged.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using fenravio.Common.Utilities;
using Acr.UserDialogs;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;
using Newtonsoft.Json;
using Parse;
using System.Threading.Tasks;
using fenravio.Common.Objects;

namespace fenravio
{
    public static class SettingsModel
    {
        public static List <ActiveHours> ActiveHoursList = new List<ActiveHours>();
        public static string StampPin = string.Empty;

        public static async Task<int> GetVersionFromRemote()
        {
            if (!await MyDevice.GetNetworkStatus())
            {
                return -1;
            }

            int result = -1;

            // Makes up to three attempts: a failed attempt shows an error toast and retries, and a
            // successful one breaks out of the loop.
            for (int i = 0; i < 3; i++)
            {
                int cancelTime = 5000;
                try
                {
                    using CancellationTokenSource cts = new CancellationTokenSource(cancelTime);
                    // Each attempt is cancelled after five seconds, and the error toast below
                    // stays up for that same time.
                    ParseObject p = await ParseObject.GetQuery("Settings").FirstAsync(cts.Token);

                    string rawActiveHours = p.Get<string>("ActiveHours");

                    MyDevice.FeedbackPromptsCount = p.Get<double>("NumOfFeedbackPrompts");
                    MyDevice.FeedbackPromptsOffset = p.Get<double>("FeedbackPromptsOffset");
                    StampPin = p.Get<string>("StampPin");

                    ActiveHoursList = JsonConvert.DeserializeObject<List<ActiveHours>>(rawActiveHours);
                    // The list is sorted by DayofWeek, so it reads in that order.
                    ActiveHoursList.Sort(delegate (ActiveHours activehour1, ActiveHours activehour2)
                    {
                        return activehour1.DayofWeek.CompareTo(activehour2.DayofWeek);
                    });

                    result = p.Get<int>("Version");

                    if (p.Get<bool>("Maintenance"))
                    {
                        // Maintenance overrides the version, so callers see -2 even when a version
                        // number was read.
                        result = -2;
                    }
                }
                catch (Exception ee)
                {
                    Crashes.TrackError(ee);
                    string msg = MyDevice.InternetErrorMessage1;
                    UserDialogs.Instance.Toast(new ToastConfig(msg).SetBackgroundColor(Color.Red).SetMessageTextColor(Color.White).SetDuration(cancelTime));
                    continue;
                }

                break;
            }

            return result;
        }
    }
}

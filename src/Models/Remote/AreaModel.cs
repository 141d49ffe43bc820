/*
 * Brings the local copy of areas up to date with the Parse "Area" class and exposes it as a static
 * list. FetchAreas asks only for rows changed since the update time stored on the user record. It
 * writes them to the local store, moves that stored time to the newest change received, and then
 * reloads AreaList from the local store. Because of that, the list always comes from local data,
 * even when offline or when the query fails. GetArea looks an area up in that list, so FetchAreas
 * has to have run first.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Acr.UserDialogs;
using fenravio.Common.Utilities;
using fenravio.Models.Local;
using Microsoft.AppCenter.Crashes;
using Parse;
using Plugin.Connectivity;

namespace fenravio.Models.Remote
{
    public class AreaModel
    {
        public static List<AreaClass> AreaList;

        public static async Task FetchAreas()
        {
            var lastUpdate = UserClassFunctions.GetAreasUpdatedDateFromUser();
            DateTime? remoteUpdate = null;
            const int limit = 1000;
            ParseQuery<ParseObject> areaQuery = ParseObject.GetQuery("Area")
                .OrderBy("AreaName")
                .WhereGreaterThan("updatedAt", lastUpdate)
                .Limit(limit);

            IEnumerable<ParseObject> areaObjects = null;
            if (CrossConnectivity.Current.IsConnected)
            {
                // Up to three attempts, each cancelled after 5 seconds. A failure is sent to crash
                // tracking, shown as a red toast for the same 5 seconds and retried, while a
                // success leaves the loop. If all three fail, areaObjects stays null and only the
                // local list is loaded.
                for (var i = 0; i < 3; i++)
                {
                    var cancelTime = 5000;
                    try
                    {
                        if (areaQuery != null)
                        {
                            using var source = new CancellationTokenSource(cancelTime);
                            CancellationToken cancellationToken = source.Token;
                            areaObjects = await areaQuery.FindAsync(cancellationToken);
                        }
                    }
                    catch (Exception e)
                    {
                        Crashes.TrackError(e);
                        UserDialogs.Instance.Toast(
                            new ToastConfig(MyDevice.InternetErrorMessage1)
                                .SetBackgroundColor(Color.Red)
                                .SetMessageTextColor(Color.White)
                                .SetDuration(cancelTime));
                        continue;
                    }
                    break;
                }
            }

            if (areaObjects != null)
            {
                var parseObjects = areaObjects as ParseObject[] ?? areaObjects.ToArray();
                // Nothing changed since the last update, so the stored time is kept and the list
                // is reloaded as it is.
                if (!parseObjects.Any())
                {
                    AreaList = AreaClassFunctions.GetAreas();
                    return;
                }

                List<AreaClass> tempList = new List<AreaClass>();
                foreach (var areaObject in parseObjects)
                {
                    // A row without IsDeleted counts as not deleted.
                    AreaClass temp = new AreaClass
                    {
                        objectId = areaObject.ObjectId,
                        AreaName = areaObject.Get<string>("AreaName"),
                        StateId = areaObject.Get<string>("StateId"),
                        IsDeleted = areaObject.ContainsKey("IsDeleted") && areaObject.Get<bool>("IsDeleted")
                    };

                    tempList.Add(temp);

                    // Results are sorted by name, not by time, so the newest updatedAt is found by
                    // comparing each row; rows updated at 10:00, 12:00 and 11:00 leave
                    // remoteUpdate at 12:00.
                    if (remoteUpdate.HasValue)
                    {
                        if (areaObject.UpdatedAt > remoteUpdate)
                        {
                            remoteUpdate = areaObject.UpdatedAt;
                        }
                    }
                    else
                    {
                        remoteUpdate = areaObject.UpdatedAt;
                    }
                }

                AreaClassFunctions.AddArea(tempList);
            }

            // Set only when at least one row came back, so a failed or empty fetch leaves the
            // stored time alone and the same rows are asked for again next time.
            if (remoteUpdate.HasValue)
            {
                UserClassFunctions.AddAreasUpdateDateToUser(remoteUpdate);
            }

            AreaList = AreaClassFunctions.GetAreas();
        }

        public static AreaClass GetArea(string areaId)
        {
            // Returns null when no area has that objectId.
            return AreaList.Find(x => x.objectId == areaId);
        }
    }
}

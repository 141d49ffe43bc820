/*
 * Brings the local copy of buildings up to date with the Parse "Building" class, reading the
 * changes since the stored update time in pages of 1000 rows. Only when every page arrives are the
 * rows written to the local store and the stored time moved to the newest updatedAt among them.
 * Otherwise the local data is left as it was. Either way, BuildingList is reloaded from the local
 * store at the end.
 */
using System;
using System.Collections.Generic;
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
    public class BuildingModel
    {
        public static List<BuildingClass> BuildingList;

        public static async Task FetchBuildings()
        {
            var lastUpdate = UserClassFunctions.GetBuildingsUpdatedDateFromUser();
            DateTime? remoteUpdate = null;
            // skipCounter is the number of rows already read and grows by queryLimit after each
            // full page.
            int queryLimit = 1000, skipCounter = 0;
            ParseQuery<ParseObject> buildingQuery = ParseObject.GetQuery("Building")
                .OrderBy("Index")
                .WhereGreaterThan("updatedAt", lastUpdate)
                .Limit(queryLimit);

            IEnumerable<ParseObject> buildingObjects = null;
            List<ParseObject> allObjects = new List<ParseObject>();

            if (CrossConnectivity.Current.IsConnected)
            {
                // Each pass fetches one page at offset skipCounter. With 2300 changed rows the
                // offsets are 0, 1000 and 2000, and the 300-row third page ends the loop. With
                // exactly 2000 rows, a third, empty page is fetched before the loop stops.
                while (true)
                {
                    // Reset for each page, so that a page whose three attempts all fail reads as
                    // null below instead of reusing the previous page's rows.
                    buildingObjects = null;
                    // Each page gets three tries of 5 seconds each, with a crash report and a red
                    // 5-second toast for every failed try.
                    for (var i = 0; i < 3; i++)
                    {
                        var cancelTime = 5000;
                        try
                        {
                            if (buildingQuery != null)
                            {
                                using var source = new CancellationTokenSource(cancelTime);
                                CancellationToken cancellationToken = source.Token;
                                buildingObjects = await buildingQuery.Limit(queryLimit).Skip(skipCounter).FindAsync(cancellationToken);
                            }
                        }
                        catch (Exception e)
                        {
                            Crashes.TrackError(e);
                            UserDialogs.Instance.Toast(
                                new ToastConfig(MyDevice.InternetErrorMessage1)
                                    .SetBackgroundColor(System.Drawing.Color.Red)
                                    .SetMessageTextColor(System.Drawing.Color.White)
                                    .SetDuration(cancelTime));
                            continue;
                        }
                        break;
                    }
                    // A page that failed all three attempts drops the pages before it too, so the
                    // update time is not moved past rows that were never fetched.
                    if (buildingObjects == null) { allObjects.Clear(); break; }
                    var parseObjects = buildingObjects as ParseObject[] ?? buildingObjects.ToArray();
                    allObjects.AddRange(parseObjects);
                    if (parseObjects.Count() < queryLimit) break;
                    skipCounter += queryLimit;
                }
            }


            if (allObjects.Any())
            {
                List<BuildingClass> tempList = new List<BuildingClass>();
                foreach (ParseObject buildingObject in allObjects)
                {
                    // Missing fields fall back to "N/A" for the name and AreaId, 0 for Index and
                    // false for the two flags.
                    BuildingClass temp = new BuildingClass
                    {
                        objectId = buildingObject.ObjectId,
                        BuildingName = buildingObject.ContainsKey("BuildingName") ? buildingObject.Get<string>("BuildingName") : "N/A",
                        AreaId = buildingObject.ContainsKey("AreaId") ? buildingObject.Get<string>("AreaId") : "N/A",
                        Index = buildingObject.ContainsKey("Index") ? buildingObject.Get<int>("Index") : 0,
                        IsCluster = buildingObject.ContainsKey("IsCluster") && buildingObject.Get<bool>("IsCluster"),
                        IsDeleted = buildingObject.ContainsKey("IsDeleted") && buildingObject.Get<bool>("IsDeleted")
                    };

                    tempList.Add(temp);
                    // Rows come sorted by Index, so the newest updatedAt is found by comparing
                    // each row.
                    if (remoteUpdate.HasValue)
                    {
                        if (buildingObject.UpdatedAt > remoteUpdate)
                        {
                            remoteUpdate = buildingObject.UpdatedAt;
                        }
                    }
                    else
                    {
                        remoteUpdate = buildingObject.UpdatedAt;
                    }
                }
                BuildingClassFunctions.AddBuilding(tempList);
            }
            else
            {
                // No changes, no connection, or a page that could not be fetched, so the stored
                // update time is left untouched.
                BuildingList = BuildingClassFunctions.GetBuildings();
                return;
            }


            // Written only after AddBuilding has stored the rows, so the next fetch starts after
            // the newest row saved here.
            if (remoteUpdate.HasValue)
            {
                UserClassFunctions.AddBuildingsUpdateDateToUser(remoteUpdate);
            }
            BuildingList = BuildingClassFunctions.GetBuildings();
        }
    }
}

/*
 * Syncs branch-to-building delivery links from Parse into local storage. FetchBranchBuildings
 * reads the last sync time through UserClassFunctions and pages a query over rows changed since
 * then, gathering every page in memory. It then maps each row to a BranchBuildingClass, hands the
 * whole list to BranchBuildingClassFunctions.AddBranchBuilding, and records the newest updatedAt
 * it saw as the next sync time.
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
    /// <summary>
    /// Keeps the branch-to-building delivery links and their minimum orders from the
    /// "BranchBuilding" Parse class, synced incrementally into the BranchBuildingTable.
    /// </summary>
    public static class BranchBuildingModel
    {
        /// <summary>
        /// Pages through every link changed since the last sync, 1000 at a time, with three
        /// attempts of 5 seconds per page. Deleted links are stored with their flag set. When
        /// offline or when nothing changed, the stored update time stays as it is.
        /// </summary>
        public static async Task FetchBranchBuildings()
        {
            var lastUpdate = UserClassFunctions.GetBranchBuildingUpdatedDateFromUser();
            DateTime? remoteUpdate = null;
            int queryLimit = 1000, skipCounter = 0;
            // The fixed order by BuildingId lets Skip step through the same sequence from one page
            // to the next.
            ParseQuery<ParseObject> branchBuildingQuery = ParseObject.GetQuery("BranchBuilding")
                .OrderBy("BuildingId")
                .WhereGreaterThan("updatedAt", lastUpdate);

            List<ParseObject> allObjects = new List<ParseObject>();

            if (CrossConnectivity.Current.IsConnected)
            {
                while (true)
                {
                    IEnumerable<ParseObject> branchBuildingObjects = null;
                    for (var i = 0; i < 3; i++)
                    {
                        var cancelTime = 5000;
                        try
                        {
                            var source = new CancellationTokenSource(cancelTime);
                            // Limit and Skip are set again on the same query for each page, so the
                            // second page asks for rows 1000 to 1999.
                            branchBuildingObjects = await branchBuildingQuery.Limit(queryLimit).Skip(skipCounter).FindAsync(source.Token);
                        }
                        catch (Exception e)
                        {
                            Crashes.TrackError(e);
                            // The toast stays up as long as the timeout and is shown after each
                            // failed attempt.
                            UserDialogs.Instance.Toast(
                                new ToastConfig(MyDevice.InternetErrorMessage1)
                                    .SetBackgroundColor(System.Drawing.Color.Red)
                                    .SetMessageTextColor(System.Drawing.Color.White)
                                    .SetDuration(cancelTime));
                            continue;
                        }
                        break;
                    }
                    // After three failed attempts paging stops, but the pages gathered so far are
                    // still stored below.
                    if (branchBuildingObjects == null) break;
                    var parseObjects = branchBuildingObjects as ParseObject[] ?? branchBuildingObjects.ToArray();
                    allObjects.AddRange(parseObjects);
                    // A page shorter than the limit is the last one. For example, 2350 changed
                    // rows come back as pages of 1000, 1000 and 350, and the third page ends the
                    // loop. With exactly 2000 rows, a third, empty page ends it.
                    if (parseObjects.Length < queryLimit) break;
                    skipCounter += queryLimit;
                }
            }

            if (!allObjects.Any())
            {
                return;
            }

            List<BranchBuildingClass> tempList = new List<BranchBuildingClass>();
            foreach (ParseObject branchBuildingObject in allObjects)
            {
                BranchBuildingClass temp = new BranchBuildingClass
                {
                    objectId = branchBuildingObject.ObjectId,
                    BranchId = branchBuildingObject.Get<int>("BranchId"),
                    BuildingId = branchBuildingObject.Get<string>("BuildingId"),
                    MinOrder = branchBuildingObject.ContainsKey("MinOrder") ? branchBuildingObject.Get<int>("MinOrder") : 0,
                    MinOrderWithout = branchBuildingObject.ContainsKey("MinOrderWithout") ? branchBuildingObject.Get<int>("MinOrderWithout") : 0,
                    IsDeleted = branchBuildingObject.ContainsKey("IsDeleted") && branchBuildingObject.Get<bool>("IsDeleted")
                };
                tempList.Add(temp);

                // The newest time is tracked by comparison, because the rows arrive sorted by
                // BuildingId, not by time.
                if (!remoteUpdate.HasValue || branchBuildingObject.UpdatedAt > remoteUpdate)
                {
                    remoteUpdate = branchBuildingObject.UpdatedAt;
                }
            }

            // The rows are written before the date. If storing throws, the old date stays, and the
            // same rows are fetched again on the next sync.
            BranchBuildingClassFunctions.AddBranchBuilding(tempList);
            UserClassFunctions.AddBranchBuildingUpdateDateToUser(remoteUpdate);
        }
    }
}

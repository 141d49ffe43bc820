/*
 * Keeps the app's branch data in step with the Parse "Branches" class and turns the locally stored
 * rows into in-memory lists on BranchHelper. FetchBranches asks the server only for branches
 * changed since the date saved on the user. It writes them to the local db, saves the newest
 * updatedAt back on the user and then calls PopulateBranchList. When offline, when every try fails
 * or when nothing changed, it goes straight to PopulateBranchList. PopulateBranchList reads only
 * the local db, so the lists match what the db holds at the time of the call. Nested lists are
 * kept in the db as JSON strings and parsed back when the lists are built.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using fenravio.Common;
using fenravio.Common.Utilities;
using fenravio.Models.Local;
using Microsoft.AppCenter.Crashes;
using Newtonsoft.Json;
using Parse;
using Plugin.Connectivity;
using static fenravio.Common.Utilities.MyDevice;

namespace fenravio.Models.Remote
{
    public class BranchModel
    {
        /// <summary>
        /// Gets branches from Parse Server, updates the local db and sets the current latest updated date to the user
        /// </summary>
        public static async Task FetchBranches()
        {
            // This is the latest updatedAt stored by an earlier fetch; the query below returns
            // only rows changed after it, so an unchanged server yields an empty result.
            DateTime? localUpdateDate = UserClassFunctions.GetBranchesUpdatedDateFromUser();
            DateTime? remoteUpdate = null;

            //update  Branches on local db with new ones on cloud
            var query = ParseObject.GetQuery("Branches").OrderBy("ID").WhereGreaterThan("updatedAt", localUpdateDate);

            IEnumerable<ParseObject> results = null;

            // When offline, the server is skipped entirely and results stays null, which falls
            // through to rebuilding the lists from the local db.
            if (CrossConnectivity.Current.IsConnected)
            {
                // There are up to three attempts, each cancelled after 5000 ms. A thrown error,
                // including the cancellation, shows a red toast for the same 5000 ms and loops
                // again, while a completed query breaks out. After three failures results is still
                // null.
                for (int i = 0; i < 3; i++) //give 3 tries
                {
                    int timeOut = 5000;
                    try
                    {
                        if (query != null)
                        {
                            // The source is disposed at the end of this block, so each attempt
                            // gets a fresh token with its own 5 s deadline.
                            using var cts = new CancellationTokenSource(timeOut);
                            results = await query.FindAsync(cts.Token);
                        }
                    }
                    catch (Exception e)
                    {
                        Crashes.TrackError(e);
                        string toastMessage = MyDevice.InternetErrorMessage1;
                        var toastConfig = new Acr.UserDialogs.ToastConfig(toastMessage)
                                                              .SetBackgroundColor(System.Drawing.Color.Red)
                                                              .SetMessageTextColor(System.Drawing.Color.White)
                                                              .SetDuration(timeOut);
                        Acr.UserDialogs.UserDialogs.Instance.Toast(toastConfig);
                        continue;
                    }
                    break;
                }
            }

            // An empty result means nothing changed since the stored date, so the db is left as is
            // and the stored date is not moved.
            if (results == null || results.Count() == 0)
            {
                PopulateBranchList();
                return;
            }

            List<BranchClass> branchesToAddToDB = new List<BranchClass>();

            //fill local branch list aswell
            foreach (var item in results)
            {
                BranchClass localBranch = new BranchClass();
                localBranch.ID = item.Get<int>("ID");
                localBranch.Name = item.Get<string>("Name");
                localBranch.isStoreOpen = item.Get<bool>("isStoreOpen");
                localBranch.lat = item.Get<double>("lat");
                localBranch.lng = item.Get<double>("lng");
                localBranch.MailAddress = item.Get<string>("MailAddress");
                localBranch.OpenHours = item.Get<string>("OpenHours");
                localBranch.PhoneNumber = item.Get<string>("PhoneNumber");
                // Rows without an IsDeleted field count as not deleted.
                localBranch.IsDeleted = item.ContainsKey("IsDeleted") ? item.Get<bool>("IsDeleted") : false;

                //these have to be serialized to string to be able to save them to local db
                string pinPointsJson = JsonConvert.SerializeObject(item.Get<IList<IDictionary<string, double>>>("pinPoints"));
                localBranch.pinPoints = pinPointsJson;
                // Areas and Buildings are optional on the server; when a key is missing the
                // matching property is not assigned here, and PopulateBranchList treats a null or
                // blank value as absent.
                IList<IDictionary<string, object>> branchAreaListFromParse = item.ContainsKey("Areas") ? item.Get<IList<IDictionary<string, object>>>("Areas") : null;
                IList<string> buildingsListFromParse = item.ContainsKey("Buildings") ? item.Get<IList<string>>("Buildings") : null;

                if (branchAreaListFromParse != null)
                {
                    string branchAreaString = JsonConvert.SerializeObject(branchAreaListFromParse);
                    localBranch.BranchAreas = branchAreaString;
                }
                if (buildingsListFromParse != null)
                {
                    string buildingString = JsonConvert.SerializeObject(buildingsListFromParse);
                    localBranch.Buildings = buildingString;
                }

                // The row is added before the date check below, so the continue there only skips
                // moving remoteUpdate, never the row itself.
                branchesToAddToDB.Add(localBranch);

                //keep the latest updatedAt date
                if (remoteUpdate != null && !(item.UpdatedAt > remoteUpdate))
                {
                    continue;
                }
                // remoteUpdate ends as the largest updatedAt: the first row sets it and later rows
                // replace it only when strictly newer. For dates 10:00, 12:00 and 11:00 it goes to
                // 10:00, then 12:00, and 11:00 is skipped, leaving 12:00.
                remoteUpdate = item.UpdatedAt;
            }
            //save new branches to db
            BranchClassFunctions.AddBranch(branchesToAddToDB);
            //set updatedAt date on user for future queries
            UserClassFunctions.AddBranchesUpdateDateToUser(remoteUpdate);

            //populate static variable for other classes, used ie in calculator page
            PopulateBranchList();
        }

        /// <summary>
        /// Gets branches from local db, populates the static branch lists
        /// </summary>
        public static void PopulateBranchList()
        {
            // A new list is assigned rather than the old one cleared, so code still holding the
            // previous list keeps its old contents.
            BranchHelper.BranchList = new List<Branch>();

            IEnumerable<BranchClass> branchList = BranchClassFunctions.GetBranches();
            // The first pass builds only open branches, in the order the db returns them.
            foreach (var item in branchList)
            {
                //if branch is closed, skip it
                if (!item.isStoreOpen)
                {
                    continue;
                }

                int id = item.ID;
                string name = item.Name;
                double lat = item.lat;
                double lng = item.lng;
                PinPoint branchPinPoint = new PinPoint(lat, lng);

                // Each stored point must carry both "lat" and "lng"; the dictionary indexer throws
                // for a missing key.
                IList<IDictionary<string, double>> pinPointsDictionaryList = JsonConvert.DeserializeObject<IList<IDictionary<string, double>>>(item.pinPoints);
                List<PinPoint> pinPointlist = new List<PinPoint>();
                foreach (var pinPoint in pinPointsDictionaryList)
                {
                    pinPointlist.Add(new PinPoint(pinPoint["lat"], pinPoint["lng"]));
                }

                //if Areas is empty, skip it and set minOrders to 0
                List<BranchArea> branchAreaList = new List<BranchArea>();
                // A null or blank BranchAreas gives an empty area list rather than null.
                if (!string.IsNullOrWhiteSpace(item.BranchAreas))
                {
                    IList<IDictionary<string, object>> branchAreaDictionaryList = JsonConvert.DeserializeObject<IList<IDictionary<string, object>>>(item.BranchAreas);
                    foreach (var area in branchAreaDictionaryList)
                    {
                        // A missing key leaves its object null, and Convert.ToInt32(null) yields
                        // 0, so an absent minimum becomes 0; an absent or non-string Id becomes a
                        // null areaId. For example, {"Id":"A1","minOrder":50} gives minOrder 50
                        // and minOrderWithout 0.
                        area.TryGetValue("Id", out object areaIdObject);
                        area.TryGetValue("minOrder", out object minOrderObject);
                        area.TryGetValue("minOrderWithout", out object minOrderWithoutObject);

                        string areaId = areaIdObject as string;
                        int minOrderWithout = Convert.ToInt32(minOrderWithoutObject);
                        int minOrder = Convert.ToInt32(minOrderObject);
                        // The constructor takes minOrderWithout before minOrder.
                        branchAreaList.Add(new BranchArea(areaId, minOrderWithout, minOrder));
                    }
                }

                //if buildings is empty, skip ĺt
                List<string> buildingsList = null;
                // Unlike areas, a blank Buildings value leaves buildingsList null, and the Branch
                // receives that null.
                if (!string.IsNullOrWhiteSpace(item.Buildings))
                {
                    buildingsList = JsonConvert.DeserializeObject<List<string>>(item.Buildings);
                }

                BranchHelper.BranchList.Add(new Branch(id, name, branchAreaList, buildingsList, 
                                                       pinPointlist, branchPinPoint, item.MailAddress, 
                                                       item.OpenHours, item.PhoneNumber, item.IsDeleted));
            }

            BranchHelper.CompleteBranchList = new List<Branch>();
            // CompleteBranchList starts as a copy of the open branches, and the second pass
            // appends the closed ones. It ends with open branches first and closed ones after,
            // each group in db order.
            BranchHelper.CompleteBranchList = new List<Branch>(BranchHelper.BranchList);
            foreach (var item in branchList)
            {
                // This applies the same conversion as the first pass, but only to closed branches.
                if (!item.isStoreOpen)
                {
                    int id = item.ID;
                    string name = item.Name;
                    double lat = item.lat;
                    double lng = item.lng;
                    PinPoint branchPinPoint = new PinPoint(lat, lng);

                    IList<IDictionary<string, double>> pinPointsDictionaryList = JsonConvert.DeserializeObject<IList<IDictionary<string, double>>>(item.pinPoints);
                    List<PinPoint> pinPointlist = new List<PinPoint>();
                    foreach (var pinPoint in pinPointsDictionaryList)
                    {
                        pinPointlist.Add(new PinPoint(pinPoint["lat"], pinPoint["lng"]));
                    }

                    //if Areas is empty, skip it and set minOrders to 0
                    List<BranchArea> branchAreaList = new List<BranchArea>();
                    if (!string.IsNullOrWhiteSpace(item.BranchAreas))
                    {
                        IList<IDictionary<string, object>> branchAreaDictionaryList = JsonConvert.DeserializeObject<IList<IDictionary<string, object>>>(item.BranchAreas);
                        foreach (var area in branchAreaDictionaryList)
                        {
                            area.TryGetValue("Id", out object areaIdObject);
                            area.TryGetValue("minOrder", out object minOrderObject);
                            area.TryGetValue("minOrderWithout", out object minOrderWithoutObject);

                            string areaId = areaIdObject as string;
                            int minOrderWithout = Convert.ToInt32(minOrderWithoutObject);
                            int minOrder = Convert.ToInt32(minOrderObject);
                            branchAreaList.Add(new BranchArea(areaId, minOrderWithout, minOrder));
                        }
                    }

                    //if buildings is empty, skip ĺt
                    List<string> buildingsList = null;
                    if (!string.IsNullOrWhiteSpace(item.Buildings))
                    {
                        buildingsList = JsonConvert.DeserializeObject<List<string>>(item.Buildings);
                    }

                    BranchHelper.CompleteBranchList.Add(new Branch(id, name, branchAreaList, buildingsList,
                                                           pinPointlist, branchPinPoint, item.MailAddress,
                                                           item.OpenHours, item.PhoneNumber, item.IsDeleted));
                }
            }
        }

    }
}

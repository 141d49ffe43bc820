/*
 * Keeps the current user's stamp counts ("UserStamps" rows, found by StampId) in step between the
 * Parse server, a local store behind UserStampClassFunctions, and the static UserStampList.
 * FetchUserStamps pulls rows changed since a date saved on the local user, stores them locally and
 * ends by reloading UserStampList from the local store. AddUserStamp writes one stamp's count to
 * the server and then updates both local copies. UserStampList should be loaded before
 * AddUserStamp is called, because that list decides whether a server row is created or updated.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using System.Collections.Generic;
using Parse;
using Plugin.Connectivity;
using fenravio.Models.Local;
using Acr.UserDialogs;
using fenravio.Common.Utilities;
using System.Drawing;
using Microsoft.AppCenter.Crashes;

namespace fenravio.Models.Remote
{
    public class UserStampModel
    {
        /// <summary>
        /// In-memory stamp list; FetchUserStamps replaces it as a whole, while AddUserStamp edits
        /// it in place.
        /// </summary>
        public static List<UserStampClass> UserStampList = new List<UserStampClass>();

        /// <summary>
        /// Reads at most 1000 changed rows per call; further rows come on later calls once the
        /// stored date has moved forward to the newest row fetched.
        /// </summary>
        public async static Task FetchUserStamps()
        {
            var latestLocalUpdate = UserClassFunctions.GetUserStampsUpdatedDateFromUser();
            DateTime? remoteUpdate = null;

            var queryLimit = 1000;
            // Oldest changes first, so a full page's newest date leaves no skipped record behind.
            var userStampQuery = ParseObject.GetQuery("UserStamps")
                                    .OrderBy("updatedAt")
                                    .WhereGreaterThan("updatedAt", latestLocalUpdate)
                                    .WhereEqualTo("UserId", ParseUser.CurrentUser.ObjectId)
                                    .Limit(queryLimit);
            IEnumerable<ParseObject> userStampObjects = null;

            // Each attempt gets 5 seconds; a failure shows a red toast for 5000 ms and tries
            // again.
            for (int i = 0; i < 3; i++)
            {
                var cancelTime = 5000;
                try
                {
                    var cancellationToken = new System.Threading.CancellationTokenSource(cancelTime);
                    userStampObjects = await userStampQuery.FindAsync(cancellationToken.Token);
                }
                catch (Exception ex)
                {
                    Crashes.TrackError(ex);
                    var messageText = MyDevice.InternetErrorMessage1;
                    UserDialogs.Instance.Toast(new ToastConfig(messageText)
                                        .SetBackgroundColor(Color.Red)
                                        .SetMessageTextColor(Color.White)
                                        .SetDuration(cancelTime));
                    continue;
                }
                break;
            }

            if (userStampObjects != null)
            {
                var userStampObjectArr = userStampObjects as ParseObject[] ?? userStampObjects.ToArray();

                // No changes on the server: the local list is reloaded and the stored date is left
                // as it was.
                if (!userStampObjectArr.Any())
                {
                    UserStampList = UserStampClassFunctions.GetUserStamps();
                    return;
                }

                var userStamps = new List<UserStampClass>();
                foreach (var item in userStampObjectArr)
                {
                    var userStamp = new UserStampClass();
                    userStamp.objectId = item.ObjectId;
                    userStamp.UserId = item.Get<string>("UserId");
                    userStamp.StampId = item.Get<string>("StampId");
                    userStamp.Count = item.Get<int>("Count");
                    userStamps.Add(userStamp);

                    // Tracks the newest updatedAt in the batch; with ascending order it is the
                    // last row's date.
                    if (remoteUpdate == null || item.UpdatedAt > remoteUpdate)
                    {
                        remoteUpdate = item.UpdatedAt;
                    }
                }

                // update local db: this pull are edited or new objectId records only
                UserStampClassFunctions.AddUserStampList(userStamps);

            }
            // When every query attempt failed, remoteUpdate is still null at this point and is
            // passed on as null.
            UserClassFunctions.AddUserStampsUpdateDateToUser(remoteUpdate);

            // re-populate userstamp list
            UserStampList = UserStampClassFunctions.GetUserStamps();
        }

        /// <summary>
        /// Sets the stamp's count to count itself, not adding to it, creating the server row when
        /// the stamp is absent from UserStampList; returns true once a save and the local updates
        /// complete.
        /// </summary>
        public async static Task<bool> AddUserStamp(string stampId, int count)
        {
            var isSucceed = false;
            var cancelTime = 10000;

            // The cache lookup uses StampId; a stamp not in UserStampList leads to a new server
            // row.
            var userStamp = UserStampList.Find(x => x.StampId == stampId);

            for (int i = 0; i < 3; i++)
            {
                // Each attempt gets its own ten seconds.
                using var cancellationToken = new System.Threading.CancellationTokenSource(cancelTime);
                try
                {
                    ParseObject userStamParseObject;
                    if (userStamp == null)
                    {
                        userStamParseObject = new ParseObject("UserStamps");
                    }
                    else
                    {
                        // The existing row is fetched by the cached objectId; this lookup and the
                        // save below share one attempt's token and its ten seconds.
                        userStamParseObject = await ParseObject.GetQuery("UserStamps")
                                        .WhereEqualTo("objectId", userStamp.objectId)
                                        .FirstOrDefaultAsync(cancellationToken.Token);
                    }

                    userStamParseObject["StampId"] = stampId;
                    userStamParseObject["UserId"] = ParseUser.CurrentUser.ObjectId;
                    userStamParseObject["Count"] = count;

                    await userStamParseObject.SaveAsync(cancellationToken.Token);

                    if (userStamp == null)
                    {
                        userStamp = new UserStampClass()
                        {
                            Count = count,
                            objectId = userStamParseObject.ObjectId,
                            StampId = stampId,
                            UserId = ParseUser.CurrentUser.ObjectId
                        };

                        UserStampClassFunctions.AddUserStamp(userStamp);
                        UserStampList.Add(userStamp);
                    }
                    else
                    {
                        // Count is changed on the cached object, and remove-then-add moves the
                        // entry to the end of the list before the local store is updated.
                        var item = UserStampList.Find(x => x.objectId == userStamp.objectId);
                        userStamp.Count = count;
                        UserStampList.Remove(item);
                        UserStampList.Add(userStamp);

                        UserStampClassFunctions.UpdateUserStamp(userStamp);
                    }
                    isSucceed = true;
                }
                catch (Exception ex)
                {
                    Crashes.TrackError(ex);
                    continue;
                }
                break;
            }
            return isSucceed;
        }

        /// <summary>
        /// Looks up by objectId, not by StampId; returns null when nothing matches.
        /// </summary>
        public static UserStampClass GetUserStamp(string userStampId)
        {
            return UserStampList.Find(x => x.objectId == userStampId);
        }

    }
}

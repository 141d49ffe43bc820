/*
 * Brings the local list of states up to date with the Parse "State" class. When the device is
 * online, FetchStates asks for states changed since the update time stored on the user record. It
 * stores them locally with their deleted flag, moves that stored time to the newest change
 * received and reloads StateList from the local store. Without a connection, or after three failed
 * attempts, StateList is just reloaded from local data.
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
    public class StateModel
    {
        /// <summary>
        /// Null until FetchStates has run.
        /// </summary>
        public static List<StateClass> StateList;

        public static async Task FetchStates()
        {
            var lastUpdate = UserClassFunctions.GetStatesUpdatedDateFromUser();
            DateTime? remoteUpdate = null;
            const int limit = 1000;
            ParseQuery<ParseObject> stateQuery = ParseObject.GetQuery("State")
                .OrderBy("StateName")
                .WhereGreaterThan("updatedAt", lastUpdate)
                .Limit(limit);

            IEnumerable<ParseObject> stateObjects = null;
            if (CrossConnectivity.Current.IsConnected)
            {
                // Three attempts, each cancelled after 5 seconds. A failing attempt is reported to
                // crash tracking and shown as a red 5-second toast before the next one.
                for (var i = 0; i < 3; i++)
                {
                    var cancelTime = 5000;
                    try
                    {
                        if (stateQuery != null)
                        {
                            var source = new CancellationTokenSource(cancelTime);
                            CancellationToken cancellationToken = source.Token;
                            stateObjects = await stateQuery.FindAsync(cancellationToken);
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
            }

            if (stateObjects != null)
            {
                var parseObjects = stateObjects as ParseObject[] ?? stateObjects.ToArray();
                // An empty result means nothing changed, so the stored time is left as it was.
                if (!parseObjects.Any())
                {
                    StateList = StateClassFunctions.GetStates();
                    return;
                }

                List<StateClass> tempList = new List<StateClass>();
                foreach (ParseObject stateObject in parseObjects)
                {
                    // A row without IsDeleted reads as not deleted.
                    StateClass temp = new StateClass
                    {
                        objectId = stateObject.ObjectId,
                        StateName = stateObject.Get<string>("StateName"),
                        IsDeleted = stateObject.ContainsKey("IsDeleted") && stateObject.Get<bool>("IsDeleted")
                    };

                    tempList.Add(temp);

                    // Rows are ordered by StateName, so the newest updatedAt has to be found by
                    // comparing each row.
                    if (remoteUpdate.HasValue)
                    {
                        if (stateObject.UpdatedAt > remoteUpdate)
                        {
                            remoteUpdate = stateObject.UpdatedAt;
                        }
                    }
                    else
                    {
                        remoteUpdate = stateObject.UpdatedAt;
                    }
                }

                StateClassFunctions.AddState(tempList);
            }


            // Set only if rows were received, so the same changes are asked for again after a
            // failed fetch.
            if (remoteUpdate.HasValue)
            {
                UserClassFunctions.AddStatesUpdateDateToUser(remoteUpdate);
            }
            StateList = StateClassFunctions.GetStates();
        }
    }
}

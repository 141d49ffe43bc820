/*
 * Keeps rewards in step with the Parse "Rewards" class and exposes the ones not deleted as a list
 * of Reward items. FetchRewards reads the changes since the stored update time, saves them locally
 * and advances that time. PopulateRewardList then rebuilds RewardList from the local store. The
 * same rebuild runs on its own when the fetch fails or finds nothing.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Acr.UserDialogs;
using fenravio.Common.Objects;
using fenravio.Common.Utilities;
using fenravio.Models.Local;
using Microsoft.AppCenter.Crashes;
using Parse;

namespace fenravio.Models.Remote
{
    public class RewardModel
    {
        /// <summary>
        /// Replaced by a new list on each PopulateRewardList call and null before the first one.
        /// </summary>
        public static List<Reward> RewardList;

        /// <summary>
        /// No limit is set on this query, so the server's default result limit applies; the oldest
        /// changes come first, so the rest follow on the next fetch. There is also no connectivity
        /// check before querying.
        /// </summary>
        public static async Task FetchRewards()
        {
            var lastUpdate = UserClassFunctions.GetRewardsUpdatedDateFromUser();
            DateTime? remoteUpdate = null;
            ParseQuery<ParseObject> rewardsQuery = ParseObject.GetQuery("Rewards")
                .OrderBy("updatedAt")
                .WhereGreaterThan("updatedAt", lastUpdate);

            var tempList = new List<RewardClass>();
            IEnumerable<ParseObject> rewardObjects = null;
            // Three attempts with a 15-second timeout each, longer than the 5 seconds the other
            // fetches use. Each failure is logged and shown as a toast for those 15 seconds.
            for (var i = 0; i < 3; i++)
            {
                var cancelTime = 15000;
                try
                {
                    if (rewardsQuery != null)
                    {
                        var source = new CancellationTokenSource(cancelTime);
                        CancellationToken cancellationToken = source.Token;
                        rewardObjects = await rewardsQuery.FindAsync(cancellationToken);
                    }
                }
                catch (Exception e)
                {
                    Crashes.TrackError(e);
                    string errorText = MyDevice.InternetErrorMessage1;
                    UserDialogs.Instance.Toast(
                        new ToastConfig(errorText)
                            .SetBackgroundColor(Color.Red)
                            .SetMessageTextColor(Color.White)
                            .SetDuration(cancelTime));
                    continue;
                }
                break;
            }
            // Null means every attempt failed; then, as with an empty result, the stored time is
            // not touched and the list comes from local data only.
            if (rewardObjects == null || rewardObjects.Count() <= 0)
            {
                PopulateRewardList();
                return;
            }
            foreach (ParseObject reward in rewardObjects)
            {
                // Deleted rewards are still saved locally with IsDeleted set; PopulateRewardList
                // filters them out.
                var temp = new RewardClass
                {
                    ObjectId = reward.ObjectId,
                    Name = reward.Get<string>("Name"),
                    Points = reward.Get<int>("Points"),
                    IsDeleted = reward.Get<bool>("IsDeleted")
                };
                if (remoteUpdate.HasValue)
                {
                    // Keeps the larger of the two times; since rows come oldest first, the last
                    // row ends up deciding the value.
                    remoteUpdate = reward.UpdatedAt > remoteUpdate ? reward.UpdatedAt : remoteUpdate;
                }
                else
                {
                    remoteUpdate = reward.UpdatedAt;
                }

                tempList.Add(temp);
            }
            if (tempList.Count > 0)
            {
                // The user's update time is written only after the rewards have been stored.
                RewardClassFunctions.AddRewards(tempList);

                if (remoteUpdate.HasValue)
                {
                    UserClassFunctions.AddRewardsUpdateDateToUser(remoteUpdate);
                }
            }
            PopulateRewardList();
        }

        /// <summary>
        /// Rebuilds the list from every locally stored reward not marked deleted, copying only Name
        /// and Points, so ObjectId is not carried into Reward.
        /// </summary>
        public static void PopulateRewardList()
        {
            RewardList = new List<Reward>();
            foreach (RewardClass reward in RewardClassFunctions.GetRewardList().Where(x => !x.IsDeleted))
            {
                RewardList.Add(new Reward { Name = reward.Name, Points = reward.Points });
            }
        }
    }
}

using System.Collections.Generic;
using System.Linq;
using fenravio.Common.Utilities;
using SQLite;

namespace fenravio.Models.Local
{
    /// <summary>
    /// Keeps the loyalty rewards in the local RewardTable. Initialize must run before any other
    /// member.
    /// </summary>
    public class RewardClassFunctions
    {
        static SQLiteCommand tableExistCommand;

        public static void Initialize()
        {
            string commandText = "SELECT name FROM sqlite_master WHERE type='table' AND name=?";
            tableExistCommand = MyDevice.db.CreateCommand(commandText, "RewardTable");
        }

        static bool TableExists()
        {
            return tableExistCommand.ExecuteScalar<string>() != null;
        }

        public static void AddRewards(List<RewardClass> rewardList)
        {
            if (!TableExists())
                MyDevice.db.CreateTable<RewardClass>();

            // Deleted rewards are stored with the flag set, not removed.
            MyDevice.db.InsertAll(rewardList, "OR REPLACE", true);
        }

        /// <summary>
        /// Every stored reward, deleted ones included, ordered by points.
        /// </summary>
        public static List<RewardClass> GetRewardList()
        {
            if (!TableExists())
                return new List<RewardClass>();

            return MyDevice.db.Table<RewardClass>().OrderBy(x => x.Points).ToList();
        }
    }
}

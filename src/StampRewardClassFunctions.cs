/*
 * Keeps stamp reward records in the local SQLite database. Initialize builds a reusable query that
 * checks sqlite_master for a table named StampRewardTable, and every other method consults it
 * first. Writes create the table when it is missing, while reads, deletes and clears return empty
 * or do nothing. Initialize must run after MyDevice.db is set and before any other call.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using fenravio.Common.Utilities;
using fenravio.Models.Local;
using SQLite;
using fenravio.Common.Objects;
using Parse;

namespace fenravio
{
	public class StampRewardClassFunctions
	{
        /// <summary>
        /// Null until Initialize runs, so TableExists throws if it is called earlier.
        /// </summary>
        static SQLiteCommand _tableExistCommand;

        public static void Initialize()
        {
            var sql = "SELECT name FROM sqlite_master WHERE type='table' AND name=?";
            _tableExistCommand = MyDevice.db.CreateCommand(sql, "StampRewardTable");
        }

        static bool TableExists()
        {
            // ExecuteScalar yields null when no row matches, meaning the table is absent.
            return _tableExistCommand.ExecuteScalar<string>() != null;
        }

        public static void AddStampRewardList(List<StampRewardClass> stampRewardList)
        {
            if (!TableExists())
            {
                _ = MyDevice.db.CreateTable<StampRewardClass>();
            }

            // With "OR REPLACE", a row whose key already exists overwrites the stored one instead
            // of failing the batch.
            MyDevice.db.InsertAll(stampRewardList, "OR REPLACE");
        }

        public static void AddStampReward(StampRewardClass stampReward)
        {
            if (!TableExists())
            {
                _ = MyDevice.db.CreateTable<StampRewardClass>();
            }

            // A plain Insert, unlike the list version, fails on a key conflict.
            MyDevice.db.Insert(stampReward);

        }

        public static void UpdateStampReward(StampRewardClass stampReward)
        {
            if (!TableExists())
            {
                _ = MyDevice.db.CreateTable<StampRewardClass>();
            }

            var stampRewardToUpdate = MyDevice.db.Table<StampRewardClass>().Where(a => (a.objectId == stampReward.objectId)).SingleOrDefault();
            stampRewardToUpdate = stampReward;

            // Update locates the row by the object's primary key.
            MyDevice.db.Update(stampRewardToUpdate);

        }

        public static List<StampRewardClass> GetStampRewards()
        {

            if (!TableExists())
            {
                return new List<StampRewardClass>();
            }
            // Requires a signed-in user. Only rows whose UserId matches that user's ObjectId are
            // returned.
            string userId = ParseUser.CurrentUser.ObjectId;
            var query = MyDevice.db.Table<StampRewardClass>().Where(a => a.UserId == userId);

            return query.ToList();
        }

        public static void RemoveStampReward(string objectId)
        {
            if (!TableExists())
            {
                return;
            }
            var stampRewardToDelete = MyDevice.db.Table<StampRewardClass>().Where(x => x.objectId == objectId).FirstOrDefault();

            // An unknown objectId deletes nothing.
            if (stampRewardToDelete != null)
            {
                MyDevice.db.Delete(stampRewardToDelete);
            }
        }

        public static void RemoveAllStampRewards()
        {
            if (!TableExists())
            {
                return;
            }

            // Clears the rows of every user but keeps the table.
            MyDevice.db.DeleteAll<StampRewardClass>();
        }

        public static void ResetTable()
        {
            if (TableExists())
            {
                // After the table is dropped, the next write recreates it through the existence
                // check.
                MyDevice.db.DropTable<StampRewardClass>();
            }

        }
	}
}

using System;
using System.Collections.Generic;
using System.Linq;
using fenravio.Common.Utilities;
using PCLStorage;
using SQLite;

namespace fenravio.Models.Local
{
    /// <summary>
    /// Static helpers over the Promotions table in the shared local database; Initialize must run
    /// before any other member, since each one goes through the cached existence query.
    /// </summary>
    public class PromotionClassFunctions
    {
        static SQLiteCommand tableExistCommand;

        public static void Initialize()
        {
            // The table name is bound as a parameter rather than spliced into the SQL text.
            string commandText = "SELECT name FROM sqlite_master WHERE type='table' AND name=?";
            // Prepared once and reused; it is tied to the connection in MyDevice.db at this
            // moment, so re-creating that connection needs another Initialize.
            tableExistCommand = MyDevice.db.CreateCommand(commandText, "Promotions");
        }

        /// <summary>
        /// Check if PromotionClass's Table is already created.
        /// </summary>
        /// <returns></returns>
        static Boolean TableExists()
        {
            // Returns null when sqlite_master has no row for the table, which is the only case
            // treated as missing.
            var exist = tableExistCommand.ExecuteScalar<string>();

            if (exist == null)
                return false;
            else
                return true;
        }

        /// <summary>
        /// Add new promotions in local db. If Table doesnt exists it creates the table first.
        /// </summary>
        public static void AddPromotion(List<PromotionClass> promotionList)
        {
            if (!TableExists())
            {
                MyDevice.db.CreateTable<PromotionClass>();
            }
            // OR REPLACE makes a repeated objectId overwrite the stored row instead of failing;
            // the final true wraps the batch in one transaction.
            MyDevice.db.InsertAll(promotionList, "OR REPLACE", true);
        }

        /// <summary>
        /// Remove promotion by objectId.
        /// </summary>
        /// <returns><c>true</c>, if promotion was removed, <c>false</c> otherwise.</returns>
        public static bool RemovePromotion(String objectId)
        {
            if (!TableExists())
            {
                MyDevice.db.CreateTable<PromotionClass>();
            }
            var promotion = MyDevice.db.Table<PromotionClass>().Where(a => a.objectId == objectId).SingleOrDefault();
            // SingleOrDefault throws if more than one row matches; a missing row gives null and
            // the method returns false.
            if (promotion != null && promotion.objectId != null && promotion.objectId == objectId)
            {
                MyDevice.db.Delete(promotion);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Get promotions that have not ended, ordered by priority and creation date.
        /// </summary>
        /// <returns>List of PromotionClasses.</returns>
        public static List<PromotionClass> GetPromotions()
        {
            if (!TableExists())
            {
                // Reading never creates the table; with no table the result is an empty list
                // rather than an error.
                return new List<PromotionClass>();
            }
            // Highest Priority first; among equal priorities the oldest CreatedDate comes first.
            // Only rows whose EndDate is strictly later than the current Dubai time are kept.
            return MyDevice.db.Table<PromotionClass>().Where(p => p.EndDate > MyDevice.DubaiDateTimeNow).OrderByDescending(p => p.Priority).ThenBy(p => p.CreatedDate).ToList();
        }

        /// <summary>
        /// Reset promotion table.
        /// </summary>
        public static void ResetTable()
        {
            if (TableExists())
            {
                MyDevice.db.DropTable<PromotionClass>();
            }
        }
    }
}

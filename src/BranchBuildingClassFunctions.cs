/*
 * Keeps a local SQLite table of BranchBuildingClass rows. Initialize prepares one reusable query
 * against sqlite_master, and every other method runs it first to see whether the table exists, so
 * Initialize must be called before any of them. Add and Delete create the table when it is
 * missing, GetBranchBuilding returns an empty list instead, and ResetTable drops it.
 */
using System.Collections.Generic;
using System.Linq;
using fenravio.Common.Utilities;
using fenravio.Models.Local;
using SQLite;

namespace fenravio
{
    public class BranchBuildingClassFunctions
    {
        static SQLiteCommand _tableExistCommand;

        public static void Initialize()
        {
            const string sql = "SELECT name FROM sqlite_master WHERE type='table' AND name=?";
            // The table name is bound once as the query parameter, so the same command can be
            // re-executed for every existence check.
            _tableExistCommand = MyDevice.db.CreateCommand(sql, "BranchBuildingTable");
        }

        static bool TableExists()
        {
            var result = _tableExistCommand.ExecuteScalar<string>();
            return result != null;
        }

        public static void AddBranchBuilding(List<BranchBuildingClass> buildingList)
        {
            if (!TableExists())
            {
                MyDevice.db.CreateTable<BranchBuildingClass>();
            }

            // OR REPLACE overwrites rows whose key already exists instead of failing, and the
            // whole list is written in one transaction.
            MyDevice.db.InsertAll(buildingList, "OR REPLACE", runInTransaction: true);
        }

        public static void Delete(string id)
        {
            if (!TableExists())
            {
                MyDevice.db.CreateTable<BranchBuildingClass>();
            }

            MyDevice.db.Delete<BranchBuildingClass>(id);
        }

        public static List<BranchBuildingClass> GetBranchBuilding()
        {
            if (TableExists())
            {
                // Rows flagged IsDeleted stay in the table but are filtered out here.
                return MyDevice.db.Table<BranchBuildingClass>().Where(x => !x.IsDeleted).ToList();
            }

            return new List<BranchBuildingClass>();
        }

        public static void ResetTable()
        {
            if (TableExists())
            {
                MyDevice.db.DropTable<BranchBuildingClass>();
            }
        }
    }
}

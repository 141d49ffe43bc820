/*
 * Stores branch records in the device SQLite database and reads them back. Initialize prepares a
 * reusable query on sqlite_master for a table named Branches. Every other method runs that query
 * first to learn whether the table exists, so Initialize must run once before any of them.
 */
using fenravio.Models.Local;
using fenravio.Common.Utilities;

using SQLite;

using System.Collections.Generic;
using System.Linq;

namespace fenravio
{
    public class BranchClassFunctions
    {
        static SQLiteCommand tableExistCommand;
        public static void Initialize()
        {
            var sqlTable = "SELECT name FROM sqlite_master WHERE type='table' AND name=?";
            tableExistCommand = MyDevice.db.CreateCommand(sqlTable, "Branches");
        }

        static bool TableExists()
        {
            var b = tableExistCommand.ExecuteScalar<string>();
            bool result = b != null;

            return result;
        }

        public static void AddBranch(List<BranchClass> branchList)
        {
            if(!TableExists())
            {
                MyDevice.db.CreateTable<BranchClass>();
            }

            // Rows that clash on an existing key are replaced rather than making the insert fail.
            MyDevice.db.InsertAll(branchList, "OR REPLACE");
        }

        public static List<BranchClass> GetBranches()
        {
            if(!TableExists())
            {
                // When the table does not exist yet, callers get an empty list instead of a query
                // error.
                return new List<BranchClass>();
            }

            var query = MyDevice.db.Table<BranchClass>().Where(x => x.IsDeleted == false).OrderBy(p => p.ID).ToList();
            return query;
        }

        public static void ResetTable()
        {
            if (TableExists())
            {
                MyDevice.db.DropTable<BranchClass>();
            }
        }
    }

}

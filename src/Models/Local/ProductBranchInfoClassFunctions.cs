using System.Collections.Generic;
using System.Linq;
using fenravio.Common.Utilities;
using SQLite;

namespace fenravio.Models.Local
{
    /// <summary>
    /// Keeps the per-branch prices and stock of products in the local ProductBranchInfoTable.
    /// Initialize must run before any other member.
    /// </summary>
    public class ProductBranchInfoClassFunctions
    {
        static SQLiteCommand tableExistCommand;

        public static void Initialize()
        {
            string commandText = "SELECT name FROM sqlite_master WHERE type='table' AND name=?";
            tableExistCommand = MyDevice.db.CreateCommand(commandText, "ProductBranchInfoTable");
        }

        static bool TableExists()
        {
            return tableExistCommand.ExecuteScalar<string>() != null;
        }

        public static void AddProductBranchInfos(List<ProductBranchInfoClass> productBranchInfoList)
        {
            if (!TableExists())
                MyDevice.db.CreateTable<ProductBranchInfoClass>();

            // Rows with an existing objectId are overwritten, in one transaction.
            MyDevice.db.InsertAll(productBranchInfoList, "OR REPLACE", true);
        }

        /// <summary>
        /// The rows of one branch that are not deleted; an empty list when the table is missing.
        /// </summary>
        public static List<ProductBranchInfoClass> GetProductBranchInfosByBranch(int branchIndex)
        {
            if (!TableExists())
                return new List<ProductBranchInfoClass>();

            return MyDevice.db.Table<ProductBranchInfoClass>().Where(x => x.BranchIndex == branchIndex && !x.IsDeleted).ToList();
        }
    }
}

/*
 * Stores product records in the SQLite table named Products and reads back the ones to display.
 * Initialize must run first to prepare the existence query. AddProduct creates the table when
 * needed and bulk-writes rows with OR REPLACE in one transaction, and ResetTable drops the table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using fenravio.Common.Utilities;
using SQLite;

namespace fenravio.Models.Local
{
    public class ProductClassFunctions
    {

        private static SQLiteCommand tableExistCommand;

        public static void Initialize()
        {
            String commandText = "SELECT name FROM sqlite_master WHERE type='table' AND name=?";
            tableExistCommand = MyDevice.db.CreateCommand(commandText, "Products");
        }



        private static bool TableExists()
        {
            return tableExistCommand.ExecuteScalar<String>() != null;
        }

        public static void AddProduct(List<ProductClass> productList)
        {
            if (!TableExists()) //Table not exist
            {
                MyDevice.db.CreateTable<ProductClass>();
            }

            MyDevice.db.InsertAll(productList, "OR REPLACE", true);
        }

        public static List<ProductClass> GetProducts() {
            if (!TableExists()) {
                return new List<ProductClass>();
            }

            // Keeps rows that are not deleted and are selected by brand, sorts them by Priority
            // and then by Name when priorities tie, and gives an empty list, not null, when the
            // table is missing.
            return MyDevice.db.Table<ProductClass>().Where(p => !p.IsDeleted && p.IsSelectedByBrand).OrderBy(p => p.Priority).ThenBy(p => p.Name).ToList();
        }

        public static void ResetTable() {
            if (TableExists()) {
                MyDevice.db.DropTable <ProductClass>();
            }
        }
    }
}

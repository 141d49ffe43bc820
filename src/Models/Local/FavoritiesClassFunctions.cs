/*
 * Keeps the locally stored favorite product ids in a SQLite table reached through MyDevice.db.
 * Initialize prepares a reusable query that checks whether the table named Favorites exists, and
 * every other method relies on it through TableExists, so Initialize must run first. Writers
 * create the table when it is missing, readers return null or an empty string in that case, and
 * ResetTable drops the table so the next write recreates it. Only AddProductList refreshes
 * FavoriteModel's dictionaries after it writes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using fenravio.Common.Utilities;
using SQLite;
using fenravio.Models.Remote;

namespace fenravio.Models.Local
{
    public class FavoritiesClassFunctions
    {

        /// <summary>
        /// Prepared once with the table name already bound, so each check simply re-runs it; it
        /// stays null until Initialize runs, and TableExists would throw before then.
        /// </summary>
        private static SQLiteCommand tableExistCommand;

		public static void Initialize()
		{
			String commandText = "SELECT name FROM sqlite_master WHERE type='table' AND name=?";
			tableExistCommand = MyDevice.db.CreateCommand(commandText, "Favorites");
		}

		private static bool TableExists()
        {
			return tableExistCommand.ExecuteScalar<String>() != null;
        }

        public static void AddProductList(List<string> productIdList)
        {
        	if (!TableExists()) //Table not exist
            {
                MyDevice.db.CreateTable<FavoritesClass>();
            }

            // The table is created before this check, so a list holding one empty string still
            // leaves an empty Favorites table behind, and FavoriteModel is not refreshed.
            if (productIdList.Count == 1 && String.IsNullOrEmpty(productIdList[0]))
                return;

			List<FavoritesClass> favoritesClasses = new List<FavoritesClass>();
            foreach(string productId in productIdList)
            {
                favoritesClasses.Add(new FavoritesClass
                {
                    productID = productId
                });
            }

            // "OR REPLACE" makes a row that clashes on a unique key overwrite the old one instead
            // of failing, and true runs the whole batch in one transaction.
            MyDevice.db.InsertAll(favoritesClasses, "OR REPLACE", true);
			
            FavoriteModel.PopulateFavoriteDictionaries();
        }

        public static void AddProductID(string productID)
        {
			if (!TableExists()) //Table not exist
            {
                MyDevice.db.CreateTable<FavoritesClass>();
            }
			
			FavoritesClass favoritesClass = new FavoritesClass();
			favoritesClass.productID = productID;
            // Unlike AddProductList, this does not refresh FavoriteModel's dictionaries.
            MyDevice.db.InsertOrReplace(favoritesClass);
        }

        public static void RemoveProductID(string productID)
        {
			if (!TableExists()) //Table not exist
                return;

			FavoritesClass favoritesClass = new FavoritesClass();
			favoritesClass.productID = productID;
            // sqlite-net deletes by primary key, so only the key set on this new object matters.
            MyDevice.db.Delete(favoritesClass);
        }

        public static string GetProductIdString()
        {
            string productIds = "";
            TableQuery<FavoritesClass> productIdList = GetProductIDs();
            if (productIdList == null)
                return productIds;
            
			foreach (FavoritesClass favoritesClass in productIdList)
            {
                productIds += favoritesClass.productID;
                // A comma follows each id that differs from the last row's id, so rows A, B and C
                // give "A,B,C". An empty table gives "".
                if (productIdList.LastOrDefault().productID != favoritesClass.productID)
                    productIds += ",";
            }

            return productIds;
        }

        public static TableQuery<FavoritesClass> GetProductIDs()
        {
			if (!TableExists()) //Table not exist
                return null;

            // The query is lazy and reads the table only when it is enumerated.
            TableQuery<FavoritesClass> productIdList = MyDevice.db.Table<FavoritesClass>();

            return productIdList;
        }


        public static void ResetTable() {
            if (TableExists()) {
                MyDevice.db.DropTable <FavoritesClass>();
            }
        }
    }
}

#pragma warning disable 1591

using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AppCenter.Crashes;
using Parse;
using SQLite;
using fenravio.Common.Utilities;
using static fenravio.Models.Local.FavoritiesClassFunctions;

namespace fenravio.Models.Remote
{
    /// <summary>
    /// Keeps an in-memory set of favorite product IDs alongside the local favorites table. Going
    /// through AddProductID and RemoveProductID keeps both in step.
    /// </summary>
    public static class FavoriteModel
    {
        /// <summary>
        /// HashSet for productIDs in favorites.
        /// </summary>
        public static HashSet<string> FavoriteDictionary;

        static FavoriteModel()
        {
            InitializeMemberVariables();
        }

        /// <summary>
        /// Called when the class is first referenced. Initalizes the member variables.
        /// </summary>
        static void InitializeMemberVariables()
        {
            // Ordinal comparison means IDs match only with exactly the same characters and case.
            FavoriteDictionary = new HashSet<string>(StringComparer.Ordinal);
        }

        /// <summary>
        /// Populates the FavoriteDictionary from local DB
        /// </summary>
        public static void PopulateFavoriteDictionaries()
        {
            // Clearing first drops IDs no longer in the DB. If the query returns null, the set
            // stays empty.
            FavoriteDictionary.Clear();

            TableQuery<FavoritesClass> favoriteProductIdList = GetProductIDs();
            if (favoriteProductIdList == null)
            {
                return;
            }

            foreach (var item in favoriteProductIdList)
            {
                FavoriteDictionary.Add(item.productID);
            }
        }

        /// <summary>
        /// Adds a productID to FavoriteDictionary and to local DB.
        /// </summary>
        /// <param name="productID">ProductID.</param>
        public static void AddProductID(string productID)
        {
            // A duplicate ID leaves the set unchanged, but the local DB call still runs.
            FavoriteDictionary.Add(productID);
            fenravio.Models.Local.FavoritiesClassFunctions.AddProductID(productID);
        }

        /// <summary>
        /// Removes a productID from FavoriteDictionary and local DB.
        /// </summary>
        /// <param name="productID">ProductID.</param>
        public static void RemoveProductID(string productID)
        {
            // Removing an ID that is not present leaves the set unchanged.
            FavoriteDictionary.Remove(productID);
            fenravio.Models.Local.FavoritiesClassFunctions.RemoveProductID(productID);
        }

        /// <summary>
        /// Saves the favorites to user and saves on the remote DB.
        /// </summary>
        /// <returns>The favorites to remote.</returns>
        public static async Task<bool> SendFavoritesToRemote(string productIdString)
        {
            //check if sending productId is not the same at the current one,
            //if it is don't bother sending
            if (ParseUser.CurrentUser.ContainsKey("Favorites") && !ParseUser.CurrentUser.IsKeyDirty("Favorites") && (string)ParseUser.CurrentUser["Favorites"] == productIdString)
            {
                // The user already holds this exact string, saved, so nothing is sent and success
                // is reported. A string left unsaved by a failed save is sent again.
                return true;
            }

            for (int i = 0; i < 3; i++)
            {
                try
                {
                    ParseUser.CurrentUser["Favorites"] = productIdString;
                    await ParseUser.CurrentUser.SaveAsync();
                    return true;
                }
                catch (Exception e)
                {
                    Crashes.TrackError(e);
                    // The error is tracked and the save tried again; after the third failure
                    // false is returned to the caller.
                    continue;
                }
            }
            return false;
        }
    }
}

/*
 * Caches per-branch stock, store presence and price ("ProductBranchInfos" rows, one per product
 * and branch) at three levels: the Parse server, a local store behind
 * ProductBranchInfoClassFunctions, and the in-memory ProductBranchInfoDictionary. Each public
 * fetch method builds a query, passes it to FetchProductBranchInfos for paged download with
 * retries, and hands the rows to AddFetchedObjectsToLocal, which writes them to the local store
 * and merges them into the dictionary. PopulateProductBranchInfoDictionary, called with no
 * argument, rebuilds the dictionary from the local store. The dictionary holds rows of the user's
 * active branch only, which is why ProductId alone can serve as its key.
 */
using System;
using System.Collections.Generic;
using Parse;
using System.Linq;
using System.Threading.Tasks;
using fenravio.Models.Local;
using Acr.UserDialogs;
using fenravio.Common.Utilities;
using System.Drawing;
using Plugin.Connectivity;
using Microsoft.AppCenter.Crashes;

namespace fenravio.Models.Remote
{
    public static class ProductBranchInfoModel
    {
        // productId as key
        public static Dictionary<string, ProductBranchInfoClass> ProductBranchInfoDictionary = new Dictionary<string, ProductBranchInfoClass>();

        /// <summary>
        /// Downloads the rows of every branch; all are stored locally, but only active-branch rows
        /// reach the dictionary.
        /// </summary>
        public async static Task FetchAllProductBranchInfos()
        {
            var productBranchInfoQuery = ParseObject.GetQuery("ProductBranchInfos");
            var objects = await FetchProductBranchInfos(productBranchInfoQuery);
            AddFetchedObjectsToLocal(objects);
        }

        public async static Task FetchProductBranchInfosByCategory(string parentCategoryId)
        {
            int branchIndex = UserClassFunctions.GetUser().ActiveBranch;

            // Incremental fetch: the cutoff is the newest UpdatedAt among cached rows of this
            // category. Example: cached rows updated at 10:00 and 12:00 give 12:00, so only rows
            // changed after 12:00 are requested; with none cached, DateTime.MinValue requests them
            // all.
            var updatedDate = ProductBranchInfoDictionary.Values
                .Where(x => x.CategoryId == parentCategoryId)
                .OrderByDescending(x => x.UpdatedAt)
                .FirstOrDefault()
                ?.UpdatedAt;

            if (!updatedDate.HasValue)
                updatedDate = DateTime.MinValue;

            var productBranchInfoQuery = ParseObject.GetQuery("ProductBranchInfos")
                                         .WhereEqualTo("BranchIndex", branchIndex)
                                         .WhereEqualTo("CategoryId", parentCategoryId)
                                         .WhereGreaterThan("updatedAt", updatedDate);
            var objects = await FetchProductBranchInfos(productBranchInfoQuery);
            AddFetchedObjectsToLocal(objects);
        }

        public async static Task FetchProductBranchInfosByProductList(List<string> idList)
        {
            if (idList == null || !idList.Any())
                return;

            int branchIndex = UserClassFunctions.GetUser().ActiveBranch;
            var productBranchInfoQuery = ParseObject.GetQuery("ProductBranchInfos")
                                         .WhereEqualTo("BranchIndex", branchIndex)
                                         .WhereContainedIn("ProductId", idList);
            var objects = await FetchProductBranchInfos(productBranchInfoQuery);
            // updateDate false stores these rows with UpdatedAt set to DateTime.MinValue, so they
            // never raise a category's cutoff and a later category fetch still asks for them.
            AddFetchedObjectsToLocal(objects, updateDate: false);
        }


        /// <summary>
        /// Pages through the query 1000 rows at a time and returns every row collected; offline it
        /// returns an empty list without querying.
        /// </summary>
        private async static Task<List<ParseObject>> FetchProductBranchInfos(ParseQuery<ParseObject> productBranchInfoQuery)
        {
            var queryLimit = 1000;
            var allObjects = new List<ParseObject>();
            if (CrossConnectivity.Current.IsConnected)
            {
                var i = 0;
                while (true)
                {
                    IEnumerable<ParseObject> objects = null;
                    // Up to three attempts per page, 15 seconds each; every failed attempt also
                    // shows a red toast lasting 15000 ms.
                    for (int j = 0; j < 3; j++)
                    {
                        var cancelTime = 15000;
                        try
                        {
                            using var cancellationToken = new System.Threading.CancellationTokenSource(cancelTime);
                            objects = await productBranchInfoQuery
                                                .Limit(queryLimit)
                                                .Skip(i)
                                                .FindAsync(cancellationToken.Token);
                        }
                        catch (Exception ex)
                        {
                            Crashes.TrackError(ex);
                            var messageText = MyDevice.InternetErrorMessage1;
                            UserDialogs.Instance.Toast(new ToastConfig(messageText)
                                                .SetBackgroundColor(Color.Red)
                                                .SetMessageTextColor(Color.White)
                                                .SetDuration(cancelTime));
                            continue;
                        }
                        break;
                    }
                    // After three failures on a page, paging stops and the rows of earlier pages
                    // are still returned.
                    if (objects == null)
                        break;
                    var objectsArray = objects as ParseObject[] ?? objects.ToArray();
                    allObjects.AddRange(objectsArray);
                    // Example: 2500 matching rows are read at skip 0, 1000 and 2000; the last page
                    // holds 500, fewer than the limit, and ends the loop. Exactly 1000 rows costs
                    // one extra request that returns none.
                    if (objectsArray.Count() < queryLimit)
                        break;
                    i = i + queryLimit;
                    objects = null;
                }
            }
            return allObjects;
        }

        /// <summary>
        /// Without an argument it clears the dictionary and reloads it from the local store for the
        /// active branch; with a list it merges in only that list's active-branch rows, keeping
        /// existing entries.
        /// </summary>
        public static void PopulateProductBranchInfoDictionary(List<ProductBranchInfoClass> syncedProductBranchInfos = null)
        {
            var isFromSync = syncedProductBranchInfos != null;
            var currentBranchIndex = UserClassFunctions.GetUser().ActiveBranch;

            var currentProductBranchInfos = new List<ProductBranchInfoClass>();
            if (!isFromSync)
            {
                ProductBranchInfoDictionary.Clear();

                currentProductBranchInfos = ProductBranchInfoClassFunctions
                            .GetProductBranchInfosByBranch(currentBranchIndex);
            }
            else
            {
                currentProductBranchInfos = syncedProductBranchInfos
                                            .Where(x => x.BranchIndex == currentBranchIndex)
                                            .ToList();
            }

            // In reload mode an empty local result leaves the dictionary cleared.
            if (currentProductBranchInfos.Count == 0)
                return;

            foreach (var productBranchInfo in currentProductBranchInfos)
            {
                // Both modes upsert by ProductId, so if the list holds the same ProductId twice
                // the later row wins.
                if (isFromSync)
                {
                    if (ProductBranchInfoDictionary.ContainsKey(productBranchInfo.ProductId))
                    {
                        ProductBranchInfoDictionary[productBranchInfo.ProductId] = productBranchInfo;
                    }
                    else
                    {
                        ProductBranchInfoDictionary.Add(productBranchInfo.ProductId, productBranchInfo);
                    }
                    continue;
                }

                //here isfromSync is false (reload products)
                if (ProductBranchInfoDictionary.ContainsKey(productBranchInfo.ProductId))
                {
                    ProductBranchInfoDictionary[productBranchInfo.ProductId] = productBranchInfo;
                }
                else
                {
                    ProductBranchInfoDictionary.Add(productBranchInfo.ProductId, productBranchInfo);
                }
            }
        }

        /// <summary>
        /// Turns fetched server rows into ProductBranchInfoClass items, saves them locally and
        /// merges them into the dictionary; a null or empty list does nothing.
        /// </summary>
        private static void AddFetchedObjectsToLocal(List<ParseObject> objects, bool updateDate = true)
        {
            if (objects == null || !objects.Any())
                return;

            var productBranchInfos = new List<ProductBranchInfoClass>();
            foreach (var item in objects)
            {
                // Apart from IsDeleted, which defaults to false when absent, each field is read
                // with Get and no presence check; Price is read as a double and converted to
                // decimal.
                var productBranchInfoClass = new ProductBranchInfoClass()
                {
                    objectId = item.ObjectId,
                    CategoryId = item.Get<string>("CategoryId"),
                    ProductId = item.Get<string>("ProductId"),
                    BranchIndex = item.Get<int>("BranchIndex"),
                    IsInStock = item.Get<bool>("IsInStock"),
                    IsInStore = item.Get<bool>("IsInStore"),
                    Price = Convert.ToDecimal(item.Get<double>("Price")),
                    IsDeleted = item.ContainsKey("IsDeleted") && item.Get<bool>("IsDeleted"),
                    UpdatedAt = updateDate ? item.UpdatedAt : DateTime.MinValue
                };
                productBranchInfos.Add(productBranchInfoClass);
            }

            if (productBranchInfos.Count > 0)
            {
                // fetch latest records once, store then in local sqlite db and dictionary
                ProductBranchInfoClassFunctions.AddProductBranchInfos(productBranchInfos);
                // Passing the list selects merge mode, so rows of other branches in this batch
                // reach the local store but not the dictionary.
                PopulateProductBranchInfoDictionary(productBranchInfos);
            }
        }
    }
}

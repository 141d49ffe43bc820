/*
 * Copies the categories of the "Categories" Parse class into the local Categories table and builds
 * the in-memory lookups from that table. FetchCategories asks only for rows changed since the
 * stored sync date, writes them and moves that date to the newest row received.
 * PopulateCategoryDictionaries then reads the rows that are not deleted back into
 * CategoryDictionary and ParentCategoryList. The two methods share only the table and the sync
 * date, so a fetch shows in the lookups only once PopulateCategoryDictionaries has run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Acr.UserDialogs;
using fenravio.Common.Objects;
using fenravio.Common.Utilities;
using fenravio.Models.Local;
using Microsoft.AppCenter.Crashes;
using Parse;
using Plugin.Connectivity;

namespace fenravio.Models.Remote
{
    /// <summary>
    /// Keeps the categories from the "Categories" Parse class, synced incrementally into the local
    /// Categories table.
    /// </summary>
    public static class CategoryModel
    {
        /// <summary>
        /// Every category that is not deleted, main and sub-categories alike, by objectId.
        /// </summary>
        public static Dictionary<string, Category> CategoryDictionary = new Dictionary<string, Category>();

        /// <summary>
        /// The main categories (no ParentId) in Priority and then Name order: the home grid.
        /// </summary>
        public static List<Category> ParentCategoryList = new List<Category>();

        /// <summary>
        /// Pages through every category changed since the last sync, 1000 at a time, with three
        /// attempts of 5 seconds per page, and stores them. Deleted categories are stored with
        /// their flag set. The loading page's bar moves on once the categories are stored.
        /// </summary>
        public static async Task FetchCategories(LoadingPage page)
        {
            var lastUpdate = UserClassFunctions.GetCategoriesUpdatedDateFromUser();
            DateTime? remoteUpdate = null;
            // Each full page moves skipCounter on by 1000: 2500 changed rows come as pages at skip
            // 0, 1000 and 2000, and the last page of 500 ends the loop.
            int queryLimit = 1000, skipCounter = 0;
            ParseQuery<ParseObject> categoryQuery = ParseObject.GetQuery("Categories")
                .OrderBy("Name")
                .WhereGreaterThan("updatedAt", lastUpdate);

            // Rows from every page are gathered before anything is stored; if a page fails all
            // three attempts, paging stops and only the rows already gathered are stored.
            List<ParseObject> allObjects = new List<ParseObject>();

            // When offline nothing is asked for, so the early return below leaves the table, the
            // sync date and the progress bar untouched.
            if (CrossConnectivity.Current.IsConnected)
            {
                while (true)
                {
                    IEnumerable<ParseObject> categoryObjects = null;
                    for (var i = 0; i < 3; i++)
                    {
                        var cancelTime = 5000;
                        try
                        {
                            var source = new CancellationTokenSource(cancelTime);
                            // Limit and Skip are set again on the same query on each pass, and the
                            // token cancels the request after 5000 ms.
                            categoryObjects = await categoryQuery.Limit(queryLimit).Skip(skipCounter).FindAsync(source.Token);
                        }
                        catch (Exception e)
                        {
                            Crashes.TrackError(e);
                            // A red toast shows for each failed attempt and stays up for as long
                            // as the timeout.
                            UserDialogs.Instance.Toast(
                                new ToastConfig(MyDevice.InternetErrorMessage1)
                                    .SetBackgroundColor(System.Drawing.Color.Red)
                                    .SetMessageTextColor(System.Drawing.Color.White)
                                    .SetDuration(cancelTime));
                            continue;
                        }
                        break;
                    }
                    // Null only when all three attempts failed.
                    if (categoryObjects == null) break;
                    var parseObjects = categoryObjects as ParseObject[] ?? categoryObjects.ToArray();
                    allObjects.AddRange(parseObjects);
                    // A page shorter than the limit is the last one; a total that is an exact
                    // multiple of 1000 ends with one more request that returns an empty page.
                    if (parseObjects.Length < queryLimit) break;
                    skipCounter += queryLimit;
                }
            }

            if (!allObjects.Any())
            {
                return;
            }

            List<CategoryClass> tempList = new List<CategoryClass>();
            foreach (ParseObject categoryObject in allObjects)
            {
                // Missing fields get defaults: the name "N/A", no parent (a main category), an
                // image id equal to the object id, priority 0 and not deleted.
                CategoryClass temp = new CategoryClass
                {
                    objectId = categoryObject.ObjectId,
                    Name = categoryObject.ContainsKey("Name") ? categoryObject.Get<string>("Name") : "N/A",
                    ParentId = categoryObject.ContainsKey("ParentId") ? categoryObject.Get<string>("ParentId") : null,
                    ImageId = categoryObject.ContainsKey("ImageId") ? categoryObject.Get<string>("ImageId") : categoryObject.ObjectId,
                    Priority = categoryObject.ContainsKey("Priority") ? categoryObject.Get<int>("Priority") : 0,
                    IsDeleted = categoryObject.ContainsKey("IsDeleted") && categoryObject.Get<bool>("IsDeleted")
                };
                tempList.Add(temp);

                // The newest UpdatedAt among the rows becomes the next sync date.
                if (!remoteUpdate.HasValue || categoryObject.UpdatedAt > remoteUpdate)
                {
                    remoteUpdate = categoryObject.UpdatedAt;
                }
            }

            MyDevice.db.CreateTable<CategoryClass>();
            // "OR REPLACE" overwrites a stored row that has the same key, and the last argument
            // runs the whole insert as one transaction.
            MyDevice.db.InsertAll(tempList, "OR REPLACE", true);
            UserClassFunctions.AddCategoriesUpdateDateToUser(remoteUpdate);

            // Moved to 0.6 only after something was stored.
            if (page?.ProgressBar1 != null)
            {
                page.ProgressBar1.Progress = .6;
            }
        }

        /// <summary>
        /// Rebuilds CategoryDictionary and ParentCategoryList from the local table. A category
        /// already known keeps its object, so pages holding it still find it in the list.
        /// </summary>
        public static void PopulateCategoryDictionaries()
        {
            // Makes sure the table exists, so reading before any fetch gives empty lookups and
            // does not fail.
            MyDevice.db.CreateTable<CategoryClass>();
            var rows = MyDevice.db.Table<CategoryClass>()
                .Where(x => !x.IsDeleted)
                .OrderBy(x => x.Priority)
                .ThenBy(x => x.Name)
                .ToList();

            var categories = new Dictionary<string, Category>();
            var parentCategories = new List<Category>();
            foreach (var row in rows)
            {
                // Reusing the known object keeps references held elsewhere pointing at the current
                // data.
                if (!CategoryDictionary.TryGetValue(row.objectId, out Category category))
                {
                    category = new Category { CategoryID = row.objectId };
                }

                var imageName = row.ImageId + ".jpg";
                category.Name = row.Name;
                category.CategoryImageName = imageName;
                category.CategoryImagePath = ImageModel.mRootFolderPath + "/SavedImages/" + imageName;
                category.CategoryImageEnviromentPath = MyDevice.BrandFolderName + ".SavedImages." + imageName;

                categories[row.objectId] = category;
                // A null or empty ParentId marks a main category; sub-categories are only in the
                // dictionary.
                if (string.IsNullOrEmpty(row.ParentId))
                {
                    parentCategories.Add(category);
                }
            }

            // Both lookups are replaced whole, so a category that is now deleted drops out of
            // both.
            CategoryDictionary = categories;
            ParentCategoryList = parentCategories;
        }
    }
}

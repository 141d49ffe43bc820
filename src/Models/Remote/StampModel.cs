/*
 * Keeps stamps in step with the Parse "Stamps" class and links each stamp to the products it
 * covers. FetchStamps reads the stamps changed since the stored update time. It removes the ones
 * flagged IsDeleted from the local store, saves the rest, records the newest updatedAt and then
 * calls PopulateStamps. PopulateStamps reloads StampList from the local store and, through
 * GetStampProducts, marks each matching product in ProductModel.ProductDictionary. Products must
 * therefore be loaded before the stamps for those links to form.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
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
    public class StampModel
    {
        /// <summary>
        /// Starts as an empty list, so GetStamp can be called before any fetch and then returns
        /// null.
        /// </summary>
        public static List<StampClass> StampList = new List<StampClass>();

        public static async Task FetchStamps()
        {
            var lastUpdate = UserClassFunctions.GetStampsUpdatedDateFromUser();
            DateTime? remoteUpdate = null;
            const int limit = 1000;
            ParseQuery<ParseObject> stampQuery = ParseObject.GetQuery("Stamps")
                .OrderBy("Title")
                .WhereGreaterThan("updatedAt", lastUpdate)
                .Limit(limit);

            IEnumerable<ParseObject> stampObjects = null;
            // Unlike the area and building fetches, there is no connectivity check here. The three
            // 5-second attempts run regardless, and each failure is logged and shown as a toast.
            for (var i = 0; i < 3; i++)
            {
                var cancelTime = 5000;
                try
                {
                    if (stampQuery != null)
                    {
                        using var source = new CancellationTokenSource(cancelTime);
                        CancellationToken cancellationToken = source.Token;
                        stampObjects = await stampQuery.FindAsync(cancellationToken);
                    }
                }
                catch (Exception e)
                {
                    Crashes.TrackError(e);
                    string errorText = MyDevice.InternetErrorMessage1;
                    UserDialogs.Instance.Toast(
                        new ToastConfig(errorText)
                            .SetBackgroundColor(Color.Red)
                            .SetMessageTextColor(Color.White)
                            .SetDuration(cancelTime));
                    continue;
                }
                break;
            }
            if (stampObjects != null)
            {
                var parseObjects = stampObjects as ParseObject[] ?? stampObjects.ToArray();
                // An empty result returns before the stored time is written, so that time stays as
                // it was.
                if (!parseObjects.Any())
                {
                    PopulateStamps();
                    return;
                }

                List<StampClass> tempList = new List<StampClass>();
                foreach (ParseObject stampObject in parseObjects)
                {
                    // Deleted stamps are removed from the local store instead of being saved with
                    // a flag, but their updatedAt still counts toward the new stored time.
                    bool isDeleted = stampObject.Get<bool>("IsDeleted");

                    StampClass temp = new StampClass
                    {
                        objectId = stampObject.ObjectId,
                        Title = stampObject.Get<string>("Title"),
                        Description = stampObject.Get<string>("Description"),
                        ImageId = stampObject.Get<string>("ImageId"),
                        Count = stampObject.Get<int>("Count"),
                        StampType = stampObject.Get<string>("StampsType"),
                        StampVariables = ""
                    };
                    // Joins the IDs into one comma-separated string, e.g. ["a","b","c"] becomes
                    // "a,b,c", and an empty array "". GetStampProducts splits it back apart. The IDs
                    // are counted, so an ID that repeats the last one still gets its comma.
                    var tempArray = stampObject.Get<IEnumerable<object>>("StampVariables").Cast<string>().ToList();
                    foreach (var productId in tempArray)
                    {
                        temp.StampVariables += productId;
                        if (temp.StampVariables.Split(',').Length < tempArray.Count)
                        {
                            temp.StampVariables += ",";
                        }
                    }

                    if (isDeleted)
                    {
                        StampClassFunctions.RemoveStamp(stampObject.ObjectId);
                    }
                    else
                    {
                        tempList.Add(temp);
                    }
                    if (remoteUpdate.HasValue)
                    {
                        if (stampObject.UpdatedAt > remoteUpdate)
                        {
                            remoteUpdate = stampObject.UpdatedAt;
                        }
                    }
                    else
                    {
                        remoteUpdate = stampObject.UpdatedAt;
                    }
                }

                StampClassFunctions.AddStamp(tempList);
            }
            // Runs on every path past the empty-result return, including when all three attempts
            // failed and remoteUpdate is still null.
            UserClassFunctions.AddStampsUpdateDateToUser(remoteUpdate);
            PopulateStamps();
        }

        private static void PopulateStamps()
        {
            StampList = StampClassFunctions.GetStamps();
            // Each product found gets IsInStamp set and this stamp appended to its
            // ProductRelatedStamps; products that no stamp matches are left unchanged.
            foreach (var stamp in StampList)
            {
                foreach (var product in GetStampProducts(stamp))
                {
                    product.IsInStamp = true;
                    product.ProductRelatedStamps.Add(stamp);
                }
            }
        }

        public static StampClass GetStamp(string stampId)
        {
            // Returns null when no stamp has that objectId.
            return StampList.Find(x => x.objectId == stampId);
        }

        public static List<Product> GetStampProducts(StampClass stamp)
        {
            List<Product> resultProducts = new List<Product>();

            // Each comma-separated ID is looked up in turn; an empty StampVariables splits into
            // one empty ID.
            foreach (var stampVar in stamp.StampVariables.Split(',').ToList())
            {
                // StampType "1" treats each ID as a category and adds every product in it, while
                // "2" treats it as a product ID and adds that one product if present. Any other
                // type adds nothing. For example, StampType "2" with "p1,p9", where only p1
                // exists, returns just p1.
                switch (stamp.StampType)
                {
                    case "1":
                        //category-specific stamp
                        resultProducts.AddRange(ProductModel.ProductDictionary.Values.Where(x =>
                        x.RealCategoryID == stampVar));
                        break;
                    case "2":
                        //product-specific stamp
                        var tempProduct =
                            ProductModel.ProductDictionary.Values.FirstOrDefault(x =>
                                x.ProductID == stampVar);
                        if (tempProduct != null && tempProduct.ProductID == stampVar)
                        {
                            resultProducts.Add(tempProduct);
                        }
                        break;
                }

            }
            return resultProducts;
        }
    }
}

/*
 * Keeps the app's promotion state in step with the remote Promotion class on Parse.
 * FetchPromotions pages through rows updated since the user's stored date, drops deleted ones
 * locally, and flattens the rest into PromotionClass records that it passes to
 * PromotionClassFunctions.AddPromotion. A shared flag records whether any page failed.
 * PopulatePromotionDictionaries then reads the stored records and keeps those for the active
 * branch and current date. It writes discounted prices and promotion flags onto products, fills
 * the product and category lookup dictionaries, and rebuilds MyDevice.PromotionList. GetPromotion
 * answers from those dictionaries, so it reflects only the last populate pass.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AppCenter.Crashes;
using Newtonsoft.Json;
using Parse;
using fenravio.Common.Objects;
using fenravio.Common.Utilities;
using fenravio.Models.Local;
using Exception = System.Exception;
using Plugin.Connectivity;

namespace fenravio.Models.Remote
{
    public static class PromotionModel
    {
        /// <summary>
        /// Maps a product ID to the effect of the first promotion, in GetPromotions order, that
        /// named it. Later promotions for the same ID do not replace it. Type 9 stores one shared
        /// effect object under both IDs of a pair.
        /// </summary>
        public static Dictionary<string, PromotionEffect> productPromotionDictionary = new Dictionary<string, PromotionEffect>();
        /// <summary>
        /// Maps a category ID, as split from InCategories, to the first category promotion naming
        /// it. A promotion whose InCategories is "N/A" adds an "N/A" key.
        /// </summary>
        public static Dictionary<string, PromotionEffect> categoryPromotionDictionary = new Dictionary<string, PromotionEffect>();

        /// <summary>
        /// Starts true and is set true before each fetch attempt. It becomes false only after the
        /// third failed attempt on a page. While it is false, PopulatePromotionDictionaries returns
        /// at once, so earlier containers and prices stay as they were. FetchPromotions also does
        /// not move the stored update date forward.
        /// </summary>
        private static bool _fetchSucceeded = true;

        /// <summary>
        /// Empties the three containers that PopulatePromotionDictionaries rebuilds. Product flags
        /// and DiscountedPrice values are not reset here.
        /// </summary>
        private static void ClearContainers()
        {
            MyDevice.PromotionList.Clear();
            productPromotionDictionary.Clear();
            categoryPromotionDictionary.Clear();
        }

        /// <summary>
        /// Undoes a promotion's link to its products. Cart items with a matching ProductID lose
        /// IsInPromotion, and each product ID is removed from productPromotionDictionary even if
        /// that entry came from another promotion. Category entries and DiscountedPrice are left
        /// unchanged. A null ProductList goes straight to removing the promotion from
        /// MyDevice.PromotionList.
        /// </summary>
        public static void RemoveRelatedPromotion(Promotion promotion)
        {
            if (promotion.ProductList != null)
            {
                foreach (var p in promotion.ProductList)
                {
                    var activeP = Cart.ProductsInCart.FirstOrDefault(arg => arg.ProductID == p.ProductID);
                    if (activeP != null)
                    {
                        activeP.IsInPromotion = false;
                    }
                    if (productPromotionDictionary.ContainsKey(p.ProductID))
                    {
                        productPromotionDictionary.Remove(p.ProductID);
                    }
                }
            }
            MyDevice.PromotionList.Remove(promotion);
        }

        /// <summary>
        /// Rebuilds every promotion container from the stored records. Each record that passes the
        /// branch and date checks becomes a Promotion, its type code decides how products are found
        /// and priced, and the results are merged into MyDevice.PromotionList by ImageId. A product
        /// named by several promotions ends with the DiscountedPrice of the last one processed,
        /// while the dictionaries keep the effect of the first.
        /// </summary>
        public static void PopulatePromotionDictionaries()
        {
            // A failed fetch leaves the earlier state in place instead of clearing it.
            if (!_fetchSucceeded) return;

            ClearContainers();
            var currentBranch = UserClassFunctions.GetActiveBranchFromUser();
            // Holds only the promotions kept by this pass; the merge below compares ImageIds
            // against it.
            var tempPromotions = new List<Promotion>();
            foreach (var p in PromotionClassFunctions.GetPromotions())
            {
                // "N/A" means the promotion applies to every branch. Otherwise Branch is a comma
                // list of integers, such as "2,5", and int.Parse throws on any entry that is not a
                // number. The current branch must be one of them. An empty branch array leaves
                // Branch null: the promotion is for no branch.
                if (p.Branch != "N/A" && (p.Branch == null || !p.Branch.Split(',').Select(int.Parse).ToArray().Contains(currentBranch))) continue;

                // ProductList starts empty and gains every product this promotion touches.
                // RemoveRelatedPromotion and the deleted-row handling in FetchPromotions use it to
                // undo those changes.
                var newPromotion = new Promotion{PromotionId = p.objectId, 
                    Description = p.Description, EndDate = p.EndDate, ImageId = p.ImageId, StartDate = p.StartDate,
                    Subdescription = p.SubDescription, Subtitle = p.SubTitle, Title = p.Title,
                    DiscountPercentage = p.SaleValue, ProductList = new List<Product>()};
                // Expired and not-yet-started promotions are dropped before they touch any
                // product. A promotion whose EndDate equals the current time counts as expired.
                if (newPromotion.EndDate - MyDevice.DubaiDateTimeNow <= TimeSpan.Zero) continue;
                // Likewise, a promotion whose StartDate equals now is not yet active. With
                // StartDate on the 1st, EndDate on the 10th and now on the 5th, both differences
                // are positive and the promotion is kept.
                if (MyDevice.DubaiDateTimeNow - newPromotion.StartDate <= TimeSpan.Zero) continue;
                
                // Types 1, 6 and 7 find products through InCategories and
                // ProductModel.mProductCategoryIDDictionary. Types 2 to 5, 8 and 9 read product
                // IDs from PromotionVariables entries. Any other type code adds no products, but
                // the promotion is still kept below.
                switch (p.PromotionType)
                {
                    // Percentage off every product in the listed categories. The category effect
                    // carries SaleValue in its first value slot and -1 in the second.
                    case "1":
                        var inCategories1 = p.InCategories.Split(',');
                        foreach (var category in inCategories1)
                        {
                            // Only the first category promotion for a key is recorded, but
                            // products are repriced by every one.
                            if (!categoryPromotionDictionary.ContainsKey(category))
                            {
                                categoryPromotionDictionary.Add(category, 
                                    new PromotionEffect(p, p.SaleValue, -1));
                            }
                            
                            // A category with no entry in the product-category map adds no
                            // products, though its dictionary entry stays.
                            if (ProductModel.mProductCategoryIDDictionary.ContainsKey(category))
                            {
                                foreach (var productID in ProductModel.mProductCategoryIDDictionary[category])
                                {
                                    var product = GetProduct(productID, currentBranch);
                                    if (product == null) continue;
                                    
                                    newPromotion.ProductList.Add(product);
                                    
                                    product.IsInPromotion = true;
                                    // Percentage off, rounded to the fils. With Price 20 and SaleValue 15, this gives
                                    // 20 * 85 / 100 = 17. A SaleValue above 100 would go negative,
                                    // so the result is clamped to 0 below.
                                    product.DiscountedPrice = Math.Round(product.Price * (100 - p.SaleValue) / 100, 2, MidpointRounding.AwayFromZero);
                                    
                                    if (product.DiscountedPrice < 0)
                                    {
                                        product.DiscountedPrice = 0;
                                    }
                                }
                            }
                        }
                        break;
                    // Percentage off each listed product, computed as in type 1 but looked up by
                    // product ID.
                    case "2":
                        var productVariables2 = p.PromotionVariables.Split(',').ToList();
                        foreach (var variable in productVariables2) {
                            var data = variable.Split('-');
                            // An empty PromotionVariables, as left when its JSON failed to parse,
                            // splits into one empty entry with a single part and is skipped here.
                            if (data.Length < 2) continue;
                            
                            var productID = data[0];
                            // The effect is recorded for the ID even when the product is not in
                            // ProductDictionary and so is not repriced.
                            if (!productPromotionDictionary.ContainsKey(productID)) {
                                productPromotionDictionary.Add(productID, new PromotionEffect(p, p.SaleValue, -1));
                            }
                            var product = GetProduct(productID, currentBranch);
                            if (product == null) continue;

                            newPromotion.ProductList.Add(product);
                            
                            product.IsInPromotion = true; 
                            product.DiscountedPrice = Math.Round(product.Price * (100 - p.SaleValue) / 100, 2, MidpointRounding.AwayFromZero);
                            
                            if (product.DiscountedPrice < 0)
                            {
                                product.DiscountedPrice = 0;
                            }
                        }
                        break;
                    // Fixed amount off each listed product, with SaleValue in the second value
                    // slot. With Price 20 and SaleValue 5 the result is 15; with SaleValue 25 it
                    // is -5, which is clamped to 0.
                    case "3":
                        var productVariables3 = p.PromotionVariables.Split(',').ToList();     
                        foreach (var variable in productVariables3)
                        {
                            var data = variable.Split('-');
                            if (data.Length < 2) continue;
                            
                            var productID = data[0];
                            if (!productPromotionDictionary.ContainsKey(productID)) {
                                productPromotionDictionary.Add(productID, new PromotionEffect(p, -1, p.SaleValue));
                            }
                            var product = GetProduct(productID, currentBranch);
                            if (product == null) continue;

                            newPromotion.ProductList.Add(product);
                            
                            product.IsInPromotion = true;
                            product.DiscountedPrice = product.Price - p.SaleValue;
                            
                            if (product.DiscountedPrice < 0)
                            {
                                product.DiscountedPrice = 0;
                            }
                        }   
                        break;
                    // Sets each listed product's price to SaleValue itself; the per-entry value
                    // after the dash is not read. A negative SaleValue becomes 0.
                    case "4":
                        var productVariables4 = p.PromotionVariables.Split(',').ToList();     
                        foreach (var variable in productVariables4)
                        {
                            var data = variable.Split('-');
                            if (data.Length < 2) continue;

                            var productID = data[0];
                            if (!productPromotionDictionary.ContainsKey(productID))
                            {
                                productPromotionDictionary.Add (productID, new PromotionEffect(p, -1, p.SaleValue));
                            }
                            var product = GetProduct(productID, currentBranch);
                            if (product == null) continue;

                            newPromotion.ProductList.Add(product);
                            
                            product.IsInPromotion = true;
                            product.DiscountedPrice = p.SaleValue;
                            
                            if (product.DiscountedPrice < 0)
                            {
                                product.DiscountedPrice = 0;
                            }
                        }   
                        break;
                    // Sets each product to the price written in its own entry, so "id-9.5" gives
                    // 9.5. Decimal.Parse uses the current culture and throws on text that is not a
                    // number. That exception ends the whole pass with the containers only partly
                    // rebuilt.
                    case "5":
                        var productVariables5 = p.PromotionVariables.Split(',').ToList();     
                        foreach (var variable in productVariables5)
                        {
                            var data = variable.Split('-');
                            if (data.Length < 2) continue;

                            var productID = data[0];
                            var price = Decimal.Parse(data[1]);
                            if (!productPromotionDictionary.ContainsKey(productID))
                            {
                                productPromotionDictionary.Add(productID, new PromotionEffect(p, -1, price));
                            }

                            var product = GetProduct(productID, currentBranch);
                            if (product == null) continue;

                            newPromotion.ProductList.Add(product);
                            
                            product.IsInPromotion = true;
                            product.DiscountedPrice = price;
                            
                            if (product.DiscountedPrice < 0)
                            {
                                product.DiscountedPrice = 0;
                            }
                        }   
                        break;
                    // Fixed amount off every product in the listed categories, as in type 3. With
                    // Price 12 and SaleValue 2 the price becomes 10.
                    case "6":
                        var inCategories6 = p.InCategories.Split(',');
                        foreach (var category in inCategories6)
                        {
                            if (!categoryPromotionDictionary.ContainsKey(category))
                            {
                                categoryPromotionDictionary.Add(category, 
                                    new PromotionEffect(p, -1, p.SaleValue));
                            }
                            if (ProductModel.mProductCategoryIDDictionary.ContainsKey(category))
                            {
                                foreach (var productID in ProductModel.mProductCategoryIDDictionary[category])
                                {
                                    var product = GetProduct(productID, currentBranch);
                                    if (product == null) continue;
                                    
                                    newPromotion.ProductList.Add(product);
                                    
                                    product.IsInPromotion = true;
                                    product.DiscountedPrice = product.Price - p.SaleValue;
                                    
                                    if (product.DiscountedPrice < 0)
                                    {
                                        product.DiscountedPrice = 0;
                                    }
                                }
                            }
                        }
                        break;
                    // Marks category products as in promotion but leaves DiscountedPrice equal to
                    // Price. The effect carries SaleValue in its first slot for GetPromotion
                    // callers.
                    case "7":
                        var inCategories7 = p.InCategories.Split(',');
                        foreach (var category in inCategories7)
                        {
                            if (!categoryPromotionDictionary.ContainsKey(category))
                            {
                                categoryPromotionDictionary.Add(category, 
                                    new PromotionEffect(p, p.SaleValue, -1));
                            }

                            if (!ProductModel.mProductCategoryIDDictionary.ContainsKey(category)) continue;
                            foreach (var productID in ProductModel.mProductCategoryIDDictionary[category])
                            {
                                var product = GetProduct(productID, currentBranch);
                                if (product == null) continue;
                                    
                                newPromotion.ProductList.Add(product);
                                    
                                product.IsInPromotion = true;
                                product.DiscountedPrice = product.Price;
                            }
                        }
                        break;
                    // Per-product form of type 7: the price is unchanged and SaleValue goes in the
                    // first slot of the effect.
                    case "8":
                        var productVariables8 = p.PromotionVariables.Split(',').ToList();     
                        foreach (var variable in productVariables8)
                        {
                            var data = variable.Split('-');
                            if (data.Length < 2) continue;

                            var productID = data[0];
                            if (!productPromotionDictionary.ContainsKey(productID))
                            {
                                productPromotionDictionary.Add(productID, new PromotionEffect(p, p.SaleValue, -1));
                            }
                            var product = GetProduct(productID, currentBranch);
                            if (product == null) continue;

                            newPromotion.ProductList.Add(product);
                            
                            product.IsInPromotion = true;
                            product.DiscountedPrice = product.Price;
                        }
                        break;
                    // Each entry must have exactly four parts, id1-value1-id2-value2, such as
                    // "A-2-B-1". Convert.ToInt32 throws if either value is not a whole number. One
                    // effect holding both IDs and both values is shared by both keys.
                    case "9":
                        var productVariables9 = p.PromotionVariables.Split(',').ToList();
                        foreach (var variable in productVariables9)
                        {
                            var data = variable.Split('-');
                            if (data.Length != 4) continue;
                                
                            var productID1 = data[0];
                            var newValue = Convert.ToInt32(data[1]);
                            var productID2 = data[2];
                            var newvalue2 = Convert.ToInt32(data[3]);
                            var promotion = new PromotionEffect(p, -1, -1, productID1, productID2, newValue, newvalue2);
                            if (!productPromotionDictionary.ContainsKey(productID2))
                            {
                                productPromotionDictionary.Add(productID2, promotion);
                            }
                            if (!productPromotionDictionary.ContainsKey(productID1)) {
                                productPromotionDictionary.Add(productID1, promotion);
                            }

                            // Both products must exist in ProductDictionary. If either is missing,
                            // neither is added or marked, though the dictionary entries were
                            // already written above.
                            var product = GetProduct(productID2, currentBranch);
                            if (product == null) continue;

                            var outProduct = GetProduct(productID1, currentBranch);
                            if (outProduct == null) continue;

                            newPromotion.ProductList.Add(outProduct);
                            newPromotion.ProductList.Add(product);
                            
                            // Both sides of the pair keep DiscountedPrice equal to Price.
                            product.DiscountedPrice = product.Price;
                            product.IsInPromotion = true;
                            outProduct.DiscountedPrice = outProduct.Price;
                            outProduct.IsInPromotion = true;
                        }    
                        break;
                }
                
                // A type that is not a number, such as the "N/A" default for a missing field,
                // gives 0.
                short.TryParse(p.PromotionType, out var promotionTypeId);
                newPromotion.PromotionTypeId = promotionTypeId;
                tempPromotions.Add(newPromotion);
            }
            
            // ClearContainers emptied the list, so the first promotion with a given ImageId is
            // added. A later one with the same ImageId finds it and adds nothing; the else branch
            // writes the existing entry back to its own index.
            foreach (var newPromotion in tempPromotions)
            {
                var oldPromotion = MyDevice.PromotionList.FirstOrDefault(x => x.ImageId == newPromotion.ImageId);
                if (oldPromotion == null)
                {
                    MyDevice.PromotionList.Add(newPromotion);
                }
                else
                {
                    MyDevice.PromotionList[MyDevice.PromotionList.IndexOf(oldPromotion)] = oldPromotion;
                }
            }

            // Walks backwards so removing an item does not shift the ones still to be checked. An
            // entry stays only if some promotion from this pass shares its ImageId.
            for (var i = MyDevice.PromotionList.Count - 1; i >= 0; i--)
            {
                if (tempPromotions.FirstOrDefault(x => x.ImageId == MyDevice.PromotionList[i].ImageId) != null) continue;
                MyDevice.PromotionList.Remove(MyDevice.PromotionList[i]);
            }
        }
        
        /// <summary>
        /// Looks the ID up in ProductModel.ProductDictionary and returns null when it is absent.
        /// The lookup uses the ID alone.
        /// </summary>
        private static Product GetProduct(string productID, int store)
        {
            if (!ProductModel.ProductDictionary.ContainsKey(productID)) return null;
            return ProductModel.ProductDictionary[productID];
        }

        /// <summary>
        /// A product-level promotion takes precedence over the product's own category, which takes
        /// precedence over its parent category. Returns null when none of the three keys has an
        /// entry.
        /// </summary>
        public static PromotionEffect GetPromotion(string productID, string realCategoryID, string parentCategoryID)
        {
            PromotionEffect promotion = null;
            if (productPromotionDictionary.ContainsKey(productID))
            {
                promotion = productPromotionDictionary[productID];
            }
            else if (categoryPromotionDictionary.ContainsKey(realCategoryID))
            {
                promotion = categoryPromotionDictionary[realCategoryID];
            }
            else if (categoryPromotionDictionary.ContainsKey(parentCategoryID))
            {
                promotion = categoryPromotionDictionary[parentCategoryID];
            }
            return promotion;
        }
        
        /// <summary>
        /// Downloads Promotion rows changed after the user's stored update date, page by page.
        /// Returns true when any row arrived, unless no row was kept and no deletion removed a
        /// stored record. The newest UpdatedAt seen is stored as the next start date only if no
        /// page failed, so after a failed run the same rows are asked for again.
        /// </summary>
        public static async System.Threading.Tasks.Task<bool> FetchPromotions()
        {
            var isNewEntry = false;
            var isDeletedExists = false;
            var PromotionUpdatedDate = UserClassFunctions.GetPromotionsUpdatedDateFromUser();
            DateTime? remoteUpdate = null;
            var promotionQuery = ParseObject.GetQuery("Promotion")
                .WhereGreaterThan("updatedAt", PromotionUpdatedDate);

            // Pages hold 1000 rows, and the offset grows by the page size each time. With 2500
            // matching rows the pages hold 1000, 1000 and 500, and the short third page ends the
            // loop.
            var queryLimit = 1000;
            var tempList = new List<PromotionClass>();
            
            for (int i = 0; ; i += queryLimit)
            {
                IEnumerable<ParseObject> promotionObjects = null;
                // Without a connection no request is made, promotionObjects stays null and the
                // loop ends. _fetchSucceeded keeps whatever value it had.
                if (CrossConnectivity.Current.IsConnected)
                {
                    // Up to three tries per page, each with its own 5000 ms cancellation token.
                    // Any exception is reported to App Center Crashes before the next try.
                    for (var attempt = 0; attempt < 3; attempt++)
                    {
                        try
                        {
                            if (promotionQuery != null)
                            {
                                _fetchSucceeded = true;
                                var cts = new System.Threading.CancellationTokenSource(5000);
                                promotionObjects = await promotionQuery.Limit(queryLimit).Skip(i).FindAsync(cts.Token);
                            }
                            break;
                        }
                        catch (Exception e)
                        {
                            Crashes.TrackError(e, null);
                            // Only the last failed try marks the fetch as failed. promotionObjects
                            // then stays null and paging stops.
                            if (attempt == 2)
                                _fetchSucceeded = false;
                        }
                    }
                }

                // An empty page also ends paging, as when the row count is an exact multiple of
                // 1000.
                if (promotionObjects == null || promotionObjects.Count() == 0)
                {
                    break;
                }

                foreach (var promotionObject in promotionObjects)
                {
                    isNewEntry = true;

                    // A deleted row is removed from the stored records. If a matching promotion is
                    // in MyDevice.PromotionList, its products get DiscountedPrice back to Price
                    // and lose IsInPromotion before it is dropped from the list.
                    if (promotionObject.Get<bool>("IsDeleted"))
                    {
                        // The |= keeps isDeletedExists true once any removal reports success.
                        isDeletedExists |= PromotionClassFunctions.RemovePromotion(promotionObject.ObjectId);
                        var pro = MyDevice.PromotionList.FirstOrDefault (x => x.PromotionId == promotionObject.ObjectId);
                        if (pro != null && pro.ProductList != null)
                        {
                            foreach (var product in pro?.ProductList)
                            {
                                product.DiscountedPrice = product?.Price ?? 0; 
                                product.IsInPromotion = false;
                            }
                            MyDevice.PromotionList?.Remove(pro);
                        }
                    }
                    else
                    {
                        // Text fields missing on the row default to "N/A".
                        var pc = new PromotionClass();
                        pc.objectId = promotionObject.ObjectId;
                        pc.PromotionType = promotionObject.ContainsKey("PromotionType") ? promotionObject.Get<string> ("PromotionType") : "N/A";
                        pc.Title = promotionObject.ContainsKey ("Title") ? promotionObject.Get<string> ("Title") : "N/A";
                        pc.SubTitle = promotionObject.ContainsKey ("SubTitle") ? promotionObject.Get<string> ("SubTitle") : "N/A";
                        pc.Description = promotionObject.ContainsKey ("Description") ? promotionObject.Get<string> ("Description") : "N/A";
                        pc.SubDescription = promotionObject.ContainsKey ("SubDescription") ? promotionObject.Get<string> ("SubDescription") : "N/A";
                        pc.ImageId = promotionObject.ContainsKey ("ImageId") ? promotionObject.Get<string> ("ImageId") : "N/A";
                        
                        if (promotionObject.ContainsKey("Branch"))
                        {
                            // Branch arrives as an array of numbers and is flattened to "1,4,7".
                            // The comma is skipped only after the last value; the values are
                            // counted, so one that repeats the last value still gets its comma.
                            var arr = promotionObject.Get<IEnumerable<object>>("Branch").Cast<long>().ToList();
                            foreach (var active in arr)
                            {
                                pc.Branch += active.ToString();
                                if (pc.Branch.Split(',').Length < arr.Count) pc.Branch += ",";
                            }
                        }
                        else pc.Branch = "N/A";

                        pc.StartDate = promotionObject.Get<DateTime> ("StartDate");
                        pc.EndDate = promotionObject.Get<DateTime> ("EndDate");
                        pc.Priority = promotionObject.Get<int> ("Priority");
                        pc.CreatedDate = promotionObject.CreatedAt;
                        try 
                        {
                            // PromotionVariables is stored as a JSON list and flattened to
                            // "id-price[-outId][-outValue]" entries joined by commas. A missing
                            // field gives "N/A", which is not valid JSON, so the catch leaves an
                            // empty string; an empty list leaves one too.
                            var objects = JsonConvert.DeserializeObject<List<PromotionVariables>> (promotionObject.ContainsKey ("PromotionVariables") ? promotionObject.Get<string> ("PromotionVariables") : "N/A");
                            pc.PromotionVariables = "";
                            foreach (var entry in objects)
                            {
                                // Each entry starts as ProductID-NewPrice. The Out fields are
                                // appended only when not null, which gives the two-part or
                                // four-part entries that the type cases split on '-'.
                                pc.PromotionVariables += entry.ProductID + "-" + entry.NewPrice;
                                if (entry.OutProductID != null)
                                {
                                    pc.PromotionVariables += "-" + entry.OutProductID;
                                }
                                if (entry.OutNewValue != null)
                                {
                                    pc.PromotionVariables += "-" + entry.OutNewValue;
                                }
                                // The comma is left out only after the last entry itself.
                                if (objects?.Last() != entry)
                                {
                                    pc.PromotionVariables += ",";
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            Crashes.TrackError (e, null);
                            pc.PromotionVariables = "";
                        }
                        
                        // Array fields are turned into single strings by
                        // MyDevice.GetArrayAsString; missing ones become "N/A".
                        pc.InCategories = !promotionObject.ContainsKey("InCategories") ? "N/A" : 
                            MyDevice.GetArrayAsString(promotionObject.Get<IEnumerable<object>>("InCategories").Cast<string>().ToList());
                        // SaleValue arrives as a double and is converted to decimal. A missing
                        // value gives 0, which leaves the percentage and amount-off types at full
                        // price.
                        pc.SaleValue = promotionObject.ContainsKey("SaleValue") ?  
                            new decimal(promotionObject.Get<double>("SaleValue")) : 0;
                        pc.InProductCount = promotionObject.ContainsKey("InProductCount") ? promotionObject.Get<int>("InProductCount") : 0;
                        pc.OutProducts = !promotionObject.ContainsKey("OutProducts") ? "N/A" :
                            MyDevice.GetArrayAsString(promotionObject.Get<IEnumerable<object>>("OutProducts").Cast<string>().ToList());
                        tempList.Add(pc);
                    }
                    // Deleted rows count too, so the stored date moves past them and they are not
                    // fetched again.
                    if (remoteUpdate == null || (promotionObject.UpdatedAt > remoteUpdate)) {
                        remoteUpdate = promotionObject.UpdatedAt;
                    }
                }

                // A page shorter than the limit is the last one, which saves a further request.
                if (promotionObjects.Count() < queryLimit)
                {
                    break;
                }
                promotionObjects = null;
            }

            //Set Last Updated Date
            if (_fetchSucceeded && remoteUpdate != null ) {
                UserClassFunctions.AddPromotionsUpdateDateToUser (remoteUpdate);
            }
            // New or changed records go to PromotionClassFunctions.AddPromotion in one call.
            if (tempList.Count > 0) {
                PromotionClassFunctions.AddPromotion(tempList);
            }
            else
            {
                // A run that saw only deleted rows, none of which removed a stored record, reports
                // no change.
                if ( !isDeletedExists) {
                    isNewEntry = false;
                }
            }

            return isNewEntry;
        }

        /// <summary>
        /// Clears IsInPromotion on every product in ProductDictionary; DiscountedPrice values are
        /// left as they are.
        /// </summary>
        public static void ResetProductsInPromotion()
        {
            foreach (var item in ProductModel.ProductDictionary.Values)
            {
                item.IsInPromotion = false;
            }
        }
    }
}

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
    /// Keeps the catalogue from the "Products" Parse class, synced incrementally into the local
    /// Products table, and the in-memory lookups the pages and PromotionModel use. Prices and
    /// stock per branch come from ProductBranchInfoModel.
    /// </summary>
    public static class ProductModel
    {
        /// <summary>
        /// Every listed product by ProductID.
        /// </summary>
        public static Dictionary<string, Product> ProductDictionary = new Dictionary<string, Product>();

        /// <summary>
        /// Product ids by category id. Each product is listed under its own (sub) category and
        /// under its main category.
        /// </summary>
        public static Dictionary<string, List<string>> mProductCategoryIDDictionary = new Dictionary<string, List<string>>();

        /// <summary>
        /// The result of the last PopulateSearchProductList, best match first.
        /// </summary>
        public static List<Product> mSearchProductList = new List<Product>();

        /// <summary>
        /// Stores the products changed since the last sync, then pulls the prices and stock of
        /// every branch.
        /// </summary>
        public static async Task FetchAllProducts()
        {
            await FetchProducts();
            await ProductBranchInfoModel.FetchAllProductBranchInfos();
        }

        /// <summary>
        /// Stores the products changed since the last sync and, when any came, rebuilds the
        /// lookups. Used with the embedded database, whose catalogue is already in place.
        /// </summary>
        public static async Task FetchUpdatedProducts()
        {
            if (await FetchProducts())
            {
                PopulateProductDictionaries();
            }
        }

        /// <summary>
        /// Refreshes the active branch's prices and stock of the favourite products and of the
        /// products in the cart, then rebuilds the lookups.
        /// </summary>
        public static async Task FetchFavoriteAndCartProducts()
        {
            var productIds = new List<string>(FavoriteModel.FavoriteDictionary);
            if (ParseUser.CurrentUser != null && ParseUser.CurrentUser.ContainsKey("Favorites"))
            {
                var favorites = ParseUser.CurrentUser.Get<string>("Favorites");
                if (!string.IsNullOrEmpty(favorites))
                {
                    productIds.AddRange(favorites.Split(','));
                }
            }
            if (Cart.ProductsInCart != null)
            {
                productIds.AddRange(Cart.ProductsInCart.Select(x => x.ProductID));
            }

            productIds = productIds.Where(x => !string.IsNullOrWhiteSpace(x)).Distinct().ToList();
            if (!productIds.Any())
            {
                return;
            }

            await ProductBranchInfoModel.FetchProductBranchInfosByProductList(productIds);
            PopulateProductDictionaries();
        }

        /// <summary>
        /// Pages through the products changed since the last sync, 1000 at a time with three
        /// attempts of 5 seconds per page, and stores them. Deleted products are stored with
        /// their flag set; a product's cart count is kept. Returns whether anything was stored.
        /// </summary>
        private static async Task<bool> FetchProducts()
        {
            var lastUpdate = UserClassFunctions.GetProductsUpdatedDateFromUser();
            DateTime? remoteUpdate = null;
            int queryLimit = 1000, skipCounter = 0;
            ParseQuery<ParseObject> productQuery = ParseObject.GetQuery("Products")
                .OrderBy("Name")
                .WhereGreaterThan("updatedAt", lastUpdate);

            List<ParseObject> allObjects = new List<ParseObject>();

            if (CrossConnectivity.Current.IsConnected)
            {
                while (true)
                {
                    IEnumerable<ParseObject> productObjects = null;
                    for (var i = 0; i < 3; i++)
                    {
                        var cancelTime = 15000;
                        try
                        {
                            var source = new CancellationTokenSource(cancelTime);
                            productObjects = await productQuery.Limit(queryLimit).Skip(skipCounter).FindAsync(source.Token);
                        }
                        catch (Exception e)
                        {
                            Crashes.TrackError(e);
                            UserDialogs.Instance.Toast(
                                new ToastConfig(MyDevice.InternetErrorMessage1)
                                    .SetBackgroundColor(System.Drawing.Color.Red)
                                    .SetMessageTextColor(System.Drawing.Color.White)
                                    .SetDuration(cancelTime));
                            continue;
                        }
                        break;
                    }
                    if (productObjects == null) break;
                    var parseObjects = productObjects as ParseObject[] ?? productObjects.ToArray();
                    allObjects.AddRange(parseObjects);
                    if (parseObjects.Length < queryLimit) break;
                    skipCounter += queryLimit;
                }
            }

            if (!allObjects.Any())
            {
                return false;
            }

            var cartCounts = ProductClassFunctions.GetProducts()
                .ToDictionary(x => x.objectId, x => x.ProductNumberInCart);

            List<ProductClass> tempList = new List<ProductClass>();
            foreach (ParseObject productObject in allObjects)
            {
                var imageId = productObject.ContainsKey("ImageId") ? productObject.Get<string>("ImageId") : productObject.ObjectId;
                ProductClass temp = new ProductClass
                {
                    objectId = productObject.ObjectId,
                    Name = productObject.ContainsKey("Name") ? productObject.Get<string>("Name") : "N/A",
                    Quantity = productObject.ContainsKey("Quantity") ? productObject.Get<string>("Quantity") : string.Empty,
                    Description = productObject.ContainsKey("Description") ? productObject.Get<string>("Description") : string.Empty,
                    SubTitle = productObject.ContainsKey("SubTitle") ? productObject.Get<string>("SubTitle") : null,
                    SubDescription = productObject.ContainsKey("SubDescription") ? productObject.Get<string>("SubDescription") : null,
                    CategoryId = productObject.ContainsKey("CategoryId") ? productObject.Get<string>("CategoryId") : "N/A",
                    ParentCategoryId = productObject.ContainsKey("ParentCategoryId") ? productObject.Get<string>("ParentCategoryId") : "N/A",
                    ImageName = imageId + ".jpg",
                    DetailImageIds = productObject.ContainsKey("DetailImageIds")
                        ? string.Join(",", productObject.Get<IEnumerable<object>>("DetailImageIds").Cast<string>())
                        : imageId,
                    IsSelectedByBrand = productObject.ContainsKey("IsSelectedByBrand") && productObject.Get<bool>("IsSelectedByBrand"),
                    Priority = productObject.ContainsKey("Priority") ? productObject.Get<int>("Priority") : 0,
                    IsDeleted = productObject.ContainsKey("IsDeleted") && productObject.Get<bool>("IsDeleted"),
                    ProductNumberInCart = cartCounts.TryGetValue(productObject.ObjectId, out int count) ? count : 0
                };
                tempList.Add(temp);

                if (!remoteUpdate.HasValue || productObject.UpdatedAt > remoteUpdate)
                {
                    remoteUpdate = productObject.UpdatedAt;
                }
            }

            ProductClassFunctions.AddProduct(tempList);
            UserClassFunctions.AddProductsUpdateDateToUser(remoteUpdate);
            return true;
        }

        /// <summary>
        /// Rebuilds ProductDictionary and mProductCategoryIDDictionary from the local table, then
        /// applies the promotions again, since they set the products' discounted prices. A product
        /// already known keeps its object, so the cart and the pages holding it stay in step.
        /// </summary>
        public static void PopulateProductDictionaries()
        {
            var products = new Dictionary<string, Product>();
            var categoryProducts = new Dictionary<string, List<string>>();

            foreach (var row in ProductClassFunctions.GetProducts())
            {
                if (!ProductDictionary.TryGetValue(row.objectId, out Product product))
                {
                    product = new Product { ProductID = row.objectId, ProductNumberInCart = row.ProductNumberInCart };
                }

                product.Name = row.Name;
                product.Quantity = row.Quantity;
                product.Description = row.Description;
                product.SubTitle = row.SubTitle;
                product.SubDescription = row.SubDescription;
                product.RealCategoryID = row.CategoryId;
                product.ParentCategory = row.ParentCategoryId;
                product.ImageName = row.ImageName;
                product.ProductImagePath = ImageModel.mRootFolderPath + "/SavedImages/" + row.ImageName;
                product.ProductImageEnviromentPath = MyDevice.BrandFolderName + ".SavedImages." + row.ImageName;
                product.ProductDetailImageList = string.IsNullOrEmpty(row.DetailImageIds)
                    ? new List<string>()
                    : row.DetailImageIds.Split(',').ToList();
                product.Price = row.Price;
                product.IsInStock = row.IsInStock;
                product.IsInStore = row.IsInStore;
                product.IsInPromotion = false;
                product.DiscountedPrice = product.Price;

                products[row.objectId] = product;
                AddToCategory(categoryProducts, row.CategoryId, row.objectId);
                if (row.ParentCategoryId != row.CategoryId)
                {
                    AddToCategory(categoryProducts, row.ParentCategoryId, row.objectId);
                }
            }

            ProductDictionary = products;
            mProductCategoryIDDictionary = categoryProducts;

            try
            {
                PromotionModel.PopulatePromotionDictionaries();
            }
            catch (Exception e)
            {
                // A broken promotion leaves the products at their normal prices rather than
                // stopping the catalogue from loading.
                Crashes.TrackError(e);
            }
        }

        private static void AddToCategory(Dictionary<string, List<string>> categoryProducts, string categoryId, string productId)
        {
            if (string.IsNullOrEmpty(categoryId))
            {
                return;
            }

            if (!categoryProducts.TryGetValue(categoryId, out List<string> productIds))
            {
                productIds = new List<string>();
                categoryProducts.Add(categoryId, productIds);
            }
            productIds.Add(productId);
        }

        /// <summary>
        /// Fills mSearchProductList with the products of the active branch that match the text,
        /// ranked by SearchComputation: products whose category name holds the text first, then
        /// names starting with it as a word, then names holding it as a word, then names that hold
        /// it in part or that have a word within a typo of it.
        /// </summary>
        public static Task PopulateSearchProductList(string searchText)
        {
            var input = (searchText ?? string.Empty).Trim();
            var products = ProductDictionary.Values.Where(x => x.IsInStore && !string.IsNullOrEmpty(x.Name)).ToList();
            var names = products.Select(x => x.Name).Distinct().ToList();

            var ranked = SearchComputation.GetSuggestedWords(input, names, names.Count);

            var result = new List<Product>();
            foreach (var entry in ranked)
            {
                // Scores below 1000 mean the text is a category name part or a whole word of the
                // name; the rest only match in part or within a typo.
                if (entry.Value >= 1000 && !ContainsString(entry.Key, input, StringComparison.OrdinalIgnoreCase) &&
                    !IsWithinTypo(entry.Key, input))
                {
                    continue;
                }

                result.AddRange(products.Where(x => x.Name == entry.Key));
            }

            mSearchProductList = result;
            return Task.CompletedTask;
        }

        /// <summary>
        /// True when a word of the name is one edit from the text (two for texts of five or more
        /// letters), e.g. "tomatoe" for "Tomatoes".
        /// </summary>
        private static bool IsWithinTypo(string name, string input)
        {
            var allowed = input.Length >= 5 ? 2 : 1;
            return name.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
                .Any(word => LevenshteinDistance.Compute(word, input, true) <= allowed);
        }

        /// <summary>
        /// The listed product with this name, or null.
        /// </summary>
        public static Product ProductItem(string productName)
        {
            return ProductDictionary.Values.FirstOrDefault(x => x.Name == productName);
        }

        public static bool ContainsString(string source, string toCheck, StringComparison comparison)
        {
            if (source == null || toCheck == null)
            {
                return false;
            }

            return source.IndexOf(toCheck, comparison) >= 0;
        }
    }
}

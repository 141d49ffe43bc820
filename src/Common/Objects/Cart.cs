using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using fenravio.Common.Utilities;
using fenravio.Models.Local;
using fenravio.Models.Remote;
using Parse;
using Xamarin.Forms;

namespace fenravio.Common.Objects
{
    /// <summary>
    /// The shopping cart. The products in it carry their own count (Product.ProductNumberInCart),
    /// which is also kept in the product's row of the local Products table, so the cart survives a
    /// restart. Pages bind to the single Instance.
    /// </summary>
    public class Cart : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The products in the cart, each listed once.
        /// </summary>
        public static ObservableCollection<Product> ProductsInCart { get; set; } = new ObservableCollection<Product>();

        public static Cart Instance { get; } = new Cart();

        private Cart()
        {
        }

        /// <summary>
        /// The running cart reminder (CartNotification), null while none runs. It starts when a
        /// signed-in user's cart gets products and is cancelled when the cart is emptied or ordered,
        /// or at log-out (MyDevice.Logout).
        /// </summary>
        public static CancellationTokenSource CartNotificationToken { get; set; }

        private string _note = string.Empty;
        /// <summary>
        /// The customer's note for the order.
        /// </summary>
        public string Note
        {
            get { return _note; }
            set
            {
                _note = value;
                OnPropertyChanged(nameof(Note));
            }
        }

        /// <summary>
        /// The cart at normal prices: the sum of Price times the count.
        /// </summary>
        public decimal ProductTotalPrice
        {
            get { return ProductsInCart.Sum(x => x.Price * x.ProductNumberInCart); }
        }

        /// <summary>
        /// What the running promotions and the stamp card rewards take off ProductTotalPrice.
        /// </summary>
        public decimal PromotionTotalDiscountPrice
        {
            get
            {
                decimal discount = 0;
                var pairPromotions = new List<PromotionEffect>();

                foreach (var product in ProductsInCart)
                {
                    var effect = GetRunningPromotion(product);
                    if (effect == null)
                        continue;

                    if (effect.promotion.PromotionType == "9")
                    {
                        if (!pairPromotions.Contains(effect))
                            pairPromotions.Add(effect);
                        continue;
                    }

                    discount += (product.Price - GetPromotionPrice(product, effect)) * product.ProductNumberInCart;
                }

                foreach (var effect in pairPromotions)
                {
                    discount += GetPairDiscount(effect);
                }

                return discount + GetStampRewardDiscount();
            }
        }

        /// <summary>
        /// Rebuilds the cart for the active branch from the counts kept in the Products table.
        /// Products the branch does not sell are dropped; the others take the branch's prices and
        /// promotions.
        /// </summary>
        public static void Initialize()
        {
            ProductModel.PopulateProductDictionaries();
            foreach (var product in ProductsInCart)
            {
                product.ProductNumberInCart = 0;
            }
            ProductsInCart.Clear();

            if (ProductTableExists())
            {
                var storedProducts = MyDevice.db.Table<ProductClass>().Where(x => x.ProductNumberInCart > 0).ToList();
                foreach (var storedProduct in storedProducts)
                {
                    if (ProductModel.ProductDictionary.TryGetValue(storedProduct.objectId, out var product) && product.IsInStore)
                    {
                        product.ProductNumberInCart = storedProduct.ProductNumberInCart;
                        ProductsInCart.Add(product);
                    }
                    else
                    {
                        SaveCount(storedProduct.objectId, 0);
                    }
                }
            }

            Instance.CartChanged();
        }

        /// <summary>
        /// Adds one unit. Returns false, leaving the cart as it is, when the active branch does not
        /// have the product.
        /// </summary>
        public Task<bool> AddCartProduct(Product product)
        {
            if (product == null || !product.IsInStore || !product.IsInStock)
                return Task.FromResult(false);

            if (!ProductsInCart.Contains(product))
            {
                ProductsInCart.Add(product);
                // A product that counts for stamp cards shows them as it goes into the cart.
                foreach (var stamp in product.ProductRelatedStamps)
                    Rg.Plugins.Popup.Services.PopupNavigation.Instance.PushAsync(new Stamp.StampCardAvailablePopUpPage(stamp));
            }

            product.ProductNumberInCart++;
            SaveCount(product.ProductID, product.ProductNumberInCart);
            CartChanged();

            return Task.FromResult(true);
        }

        /// <summary>
        /// Removes one unit; the product leaves the cart with its last unit.
        /// </summary>
        public void RemoveCartProduct(Product product)
        {
            if (product == null || product.ProductNumberInCart <= 0)
                return;

            product.ProductNumberInCart--;
            if (product.ProductNumberInCart == 0)
                ProductsInCart.Remove(product);

            SaveCount(product.ProductID, product.ProductNumberInCart);
            CartChanged();
        }

        /// <summary>
        /// Null when the order may be placed; otherwise the alert that says why not: the store is
        /// closed (opening hours of the Settings row), the branch takes no orders, or the cart is
        /// below the minimum order of the address's building.
        /// </summary>
        public static async Task<AlertClass> IsCheckoutAllowed()
        {
            // The opening hours and the open branches are read again, as they may have changed
            // since the app started.
            await SettingsModel.GetVersionFromRemote();
            await BranchModel.FetchBranches();

            var now = MyDevice.DubaiDateTimeNow;
            if (!IsStoreOpen(now))
            {
                var today = SettingsModel.ActiveHoursList.FirstOrDefault(x => x.DayofWeek == (int)now.DayOfWeek);
                var hours = today == null ? "We are closed today." : string.Format("Today we are open from {0} to {1}.", today.Open, today.Close);
                return new AlertClass
                {
                    Title = "Store Closed",
                    Message = "We are not taking orders right now. " + hours,
                    OkText = "OK"
                };
            }

            var branchId = UserClassFunctions.GetUser()?.ActiveBranch ?? -1;
            if (BranchHelper.BranchList.All(x => x.ID != branchId))
            {
                return new AlertClass
                {
                    Title = "Branch Closed",
                    Message = "Your branch is not taking orders right now. Please try again later.",
                    OkText = "OK"
                };
            }

            var address = AddressClassFunctions.GetAddressList(branchId).FirstOrDefault(x => x.IsActive);
            var minimumOrder = GetMinimumOrder(branchId, address);
            var total = Instance.ProductTotalPrice - Instance.PromotionTotalDiscountPrice;
            if (total < minimumOrder)
            {
                return new AlertClass
                {
                    Title = "Minimum Order",
                    Message = string.Format(CultureInfo.InvariantCulture,
                        "The minimum order for your address is AED {0:0.00}. Please add AED {1:0.00} more to your basket.",
                        minimumOrder, minimumOrder - total),
                    OkText = "OK"
                };
            }

            return null;
        }

        /// <summary>
        /// True when no opening hours are known, or now falls within today's hours (or within
        /// yesterday's hours when they run past midnight).
        /// </summary>
        static bool IsStoreOpen(DateTime now)
        {
            var activeHours = SettingsModel.ActiveHoursList;
            if (activeHours == null || activeHours.Count == 0)
                return true;

            var time = now.TimeOfDay;
            var today = activeHours.FirstOrDefault(x => x.DayofWeek == (int)now.DayOfWeek);
            if (today != null && TryGetHours(today, out var open, out var close))
            {
                if (close > open ? time >= open && time < close : time >= open)
                    return true;
            }

            var yesterday = activeHours.FirstOrDefault(x => x.DayofWeek == ((int)now.DayOfWeek + 6) % 7);
            if (yesterday != null && TryGetHours(yesterday, out open, out close) && close <= open && time < close)
                return true;

            return false;
        }

        static bool TryGetHours(ActiveHours activeHours, out TimeSpan open, out TimeSpan close)
        {
            close = TimeSpan.Zero;
            return TryParseTime(activeHours.Open, out open) && TryParseTime(activeHours.Close, out close);
        }

        static bool TryParseTime(string text, out TimeSpan time)
        {
            if (text?.Trim() == "24:00")
            {
                time = TimeSpan.FromHours(24);
                return true;
            }
            return TimeSpan.TryParse(text, CultureInfo.InvariantCulture, out time);
        }

        /// <summary>
        /// The minimum order of the branch-building link; without one, that of the branch's area
        /// of the building; 0 when neither is known.
        /// </summary>
        static decimal GetMinimumOrder(int branchId, AddressClass address)
        {
            if (address == null)
                return 0;

            var link = BranchBuildingClassFunctions.GetBranchBuilding()
                .FirstOrDefault(x => x.BranchId == branchId && x.BuildingId == address.BuildingId);
            if (link != null)
                return link.MinOrder;

            var areaId = BuildingModel.BuildingList?.Find(x => x.objectId == address.BuildingId)?.AreaId;
            var branchArea = BranchHelper.GetBranch(branchId)?.Areas?.FirstOrDefault(x => x.AreaId == areaId);
            return branchArea?.MinOrder ?? 0;
        }

        /// <summary>
        /// The product's promotion when it is marked as in promotion and the promotion has started
        /// and not ended.
        /// </summary>
        static PromotionEffect GetRunningPromotion(Product product)
        {
            if (!product.IsInPromotion)
                return null;

            var effect = PromotionModel.GetPromotion(product.ProductID, product.RealCategoryID, product.ParentCategory);
            if (effect?.promotion == null)
                return null;

            var now = MyDevice.DubaiDateTimeNow;
            if (effect.promotion.StartDate >= now || effect.promotion.EndDate <= now)
                return null;

            return effect;
        }

        /// <summary>
        /// The unit price under the promotion, computed as PromotionModel does: percent off (1, 2,
        /// rounded to the fils), amount off (3, 6), new price (4, 5); types 7 and 8 only mark the
        /// product. Unlike PromotionModel, the price is also kept from going above the normal price.
        /// </summary>
        static decimal GetPromotionPrice(Product product, PromotionEffect effect)
        {
            decimal price;
            switch (effect.promotion.PromotionType)
            {
                case "1":
                case "2":
                    price = Math.Round(product.Price * (100 - effect.percentage) / 100, 2, MidpointRounding.AwayFromZero);
                    break;
                case "3":
                case "6":
                    price = product.Price - effect.amount;
                    break;
                case "4":
                case "5":
                    price = effect.amount;
                    break;
                default:
                    price = product.Price;
                    break;
            }

            if (price < 0)
                price = 0;
            if (price > product.Price)
                price = product.Price;

            return price;
        }

        /// <summary>
        /// Type 9: every requiredProductQuantity units of the required product make
        /// rewardProductQuantity units of the reward product free, as far as they are in the cart.
        /// </summary>
        static decimal GetPairDiscount(PromotionEffect effect)
        {
            if (effect.requiredProductQuantity <= 0 || effect.rewardProductQuantity <= 0)
                return 0;

            var required = ProductsInCart.FirstOrDefault(x => x.ProductID == effect.requiredProductId);
            var reward = ProductsInCart.FirstOrDefault(x => x.ProductID == effect.rewardProductId);
            if (required == null || reward == null)
                return 0;

            int freeUnits;
            if (required == reward)
            {
                // Buy n, get m of the same product: each group of n + m units has m free.
                var groupSize = effect.requiredProductQuantity + effect.rewardProductQuantity;
                var count = required.ProductNumberInCart;
                freeUnits = count / groupSize * effect.rewardProductQuantity
                            + Math.Max(0, count % groupSize - effect.requiredProductQuantity);
            }
            else
            {
                var sets = required.ProductNumberInCart / effect.requiredProductQuantity;
                freeUnits = Math.Min(sets * effect.rewardProductQuantity, reward.ProductNumberInCart);
            }

            return freeUnits * reward.Price;
        }

        /// <summary>
        /// Each stamp card reward of the signed-in user makes one unit of its product free, at the
        /// price the unit is charged after its promotion.
        /// </summary>
        static decimal GetStampRewardDiscount()
        {
            if (ParseUser.CurrentUser == null)
                return 0;

            var rewards = StampRewardClassFunctions.GetStampRewards();
            decimal discount = 0;
            foreach (var product in ProductsInCart)
            {
                var effect = GetRunningPromotion(product);
                var unitPrice = effect == null ? product.Price : GetPromotionPrice(product, effect);
                discount += Math.Min(rewards.Count(x => x.ProductId == product.ProductID), product.ProductNumberInCart) * unitPrice;
            }
            return discount;
        }

        static bool ProductTableExists()
        {
            return MyDevice.db != null && MyDevice.db.GetTableInfo("Products").Count > 0;
        }

        static void SaveCount(string productId, int count)
        {
            if (productId == null || !ProductTableExists())
                return;

            MyDevice.db.Execute("UPDATE Products SET ProductNumberInCart = ? WHERE objectId = ?", count, productId);
        }

        void CartChanged()
        {
            OnPropertyChanged(nameof(ProductTotalPrice));
            OnPropertyChanged(nameof(PromotionTotalDiscountPrice));
            MyDevice.mCartLayout?.RefreshView();

            if (ProductsInCart.Count == 0 && CartNotificationToken != null)
            {
                CartNotificationToken.Cancel();
                CartNotificationToken = null;
            }
            else if (ProductsInCart.Count > 0 && CartNotificationToken == null && ParseUser.CurrentUser != null)
            {
                CartNotificationToken = new CancellationTokenSource();
                CartNotification.ExecuteCartNotificationService(CartNotificationToken, LocalTime.Time.DateTime);
            }
        }

        void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Shows the order note, or an invitation to write one.
        /// </summary>
        public class OrderNoteConverter : IValueConverter
        {
            public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            {
                var note = value as string;
                return string.IsNullOrWhiteSpace(note) ? "Add a note to your order" : note;
            }

            public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            {
                throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Shows the cart total as "0.00".
        /// </summary>
        public class TotalPriceConverter : IValueConverter
        {
            public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            {
                return string.Format("{0:0.00}", value ?? 0m);
            }

            public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            {
                throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Bound to the cart total so it updates with every change; shows the number of units in
        /// the cart.
        /// </summary>
        public class TotalProductConverter : IValueConverter
        {
            public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            {
                return ProductsInCart.Sum(x => x.ProductNumberInCart).ToString();
            }

            public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            {
                throw new NotSupportedException();
            }
        }
    }
}

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Parse;
using PCLStorage;
using Plugin.Connectivity;
using SQLite;
using fenravio.Common.Objects;
using fenravio.MainViews;
using fenravio.Models.Local;
using fenravio.Models.Remote;

namespace fenravio.Common.Utilities
{
    /// <summary>
    /// The app's static hub: screen metrics and scaling, colours and fonts, the local database,
    /// the shared layouts and the navigation root, and the signed-in session.
    /// </summary>
    public static class MyDevice
    {
        #region Screen and scaling

        /// <summary>
        /// Sizes in the code and the XAML are given in design units of a screen 640 units wide;
        /// they are scaled to the real screen width.
        /// </summary>
        private const double DesignWidth = 640;

        public static double ScreenWidth => App.ScreenWidth;

        public static double ScreenHeight => App.ScreenHeight;

        public static double GetScaledSize(double size)
        {
            return size * ScreenWidth / DesignWidth;
        }

        public static double GetScaledFontSize(double size)
        {
            return GetScaledSize(size);
        }

        /// <summary>
        /// Binding converter used from XAML and code: the parameter holds design units, either one
        /// number ("30") or "x|y|w|h|flags" (for bounds and margins; a last part of 0 keeps the
        /// numbers unscaled). The bound value itself is not used.
        /// </summary>
        public static readonly IValueConverter StaticScaledSizeConverter = new ScaledSizeConverter();

        private class ScaledSizeConverter : IValueConverter
        {
            public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            {
                var parts = (parameter?.ToString() ?? "0")
                    .Split(new[] { '|', '?' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(p => double.TryParse(p.Trim().Trim('\''), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : 0)
                    .ToList();
                if (parts.Count == 0)
                    parts.Add(0);

                var scale = parts.Count >= 5 && parts[4] == 0 ? 1 : ScreenWidth / DesignWidth;
                var v = parts.Select(p => p * scale).ToList();

                if (targetType == typeof(Rectangle))
                    return v.Count >= 4 ? new Rectangle(v[0], v[1], v[2], v[3]) : new Rectangle(0, 0, v[0], v[0]);
                if (targetType == typeof(Thickness))
                    return v.Count >= 4 ? new Thickness(v[0], v[1], v[2], v[3]) : new Thickness(v[0]);
                if (targetType == typeof(CornerRadius))
                    return new CornerRadius(v[0]);
                if (targetType == typeof(float))
                    return (float)v[0];
                if (targetType == typeof(int))
                    return (int)Math.Round(v[0]);
                return v[0];
            }

            public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            {
                throw new NotSupportedException();
            }
        }

        public static double SwipeDistance => GetScaledSize(100);

        public static double SubCategoryLayoutUnderlineHeight => GetScaledSize(4);

        public static uint AnimationTimer = 250;

        #endregion

        #region Fonts and colours

        public enum FontTypes
        {
            MyriadProRegular,
            MyriadProBold,
            MyriadProSemibold,
            CalibriRegular
        }

        public static double FontSizeMicro => GetScaledFontSize(22);

        public static double FontSizeSmall => GetScaledFontSize(28);

        public static double FontSizeMedium => GetScaledFontSize(34);

        public static readonly Color PrimaryColor = Color.FromRgb(0, 91, 70);
        public static readonly Color GreenColor = Color.FromRgb(0, 150, 80);
        public static readonly Color CategoryHeaderColor = Color.FromRgb(0, 91, 70);
        public static readonly Color ProductHeaderColor = Color.FromRgb(0, 91, 70);
        public static readonly Color ProductHeaderAnimationColor = Color.FromRgb(0, 150, 80);
        public static readonly Color HeaderPriceColor = Color.White;
        public static readonly Color BackButtonColor = Color.White;
        public static readonly Color LoadingBarColor = Color.FromRgb(0, 91, 70);
        public static readonly Color LoadingBarTextColor = Color.FromRgb(110, 110, 110);
        public static readonly Color SignInButtonColor = Color.FromRgb(0, 91, 70);
        public static readonly Color SkipButtonColor = Color.FromRgb(141, 149, 151);
        public static readonly Color CartBottomLayoutBackgroundColor = Color.FromRgb(0, 91, 70);
        public static readonly Color CartBottomLayoutTextColor = Color.White;
        public static readonly Color CartAddNoteTextColor = Color.FromRgb(110, 110, 110);
        public static readonly Color CartLayoutProfileIconColor = Color.FromRgb(0, 91, 70);
        public static readonly Color CheckoutButtonColor = Color.FromRgb(0, 150, 80);
        public static readonly Color CategoriesPageCategoryandFavouriteTextColor = Color.FromRgb(0, 91, 70);
        public static readonly Color PromotionDetailPageProductCellDiscountedPriceTextColor = Color.FromRgb(200, 30, 45);
        public static readonly Color PromotionDetailPageProductCellOriginalPriceTextColor = Color.FromRgb(141, 149, 151);
        public static readonly Color PromotionDetailPagePromotionAddPopUpAddButtonColor = Color.FromRgb(0, 150, 80);
        public static readonly Color StoreInfoCallButtonBorderColor = Color.FromRgb(0, 150, 80);
        public static readonly Color StoreInfoFindButtonBorderColor = Color.FromRgb(0, 91, 70);
        public static readonly Color SubCategoryLayoutTextColor = Color.FromRgb(80, 80, 80);
        public static readonly Color SubCategoryLayoutSeperatorTextColor = Color.FromRgb(200, 200, 200);
        public static readonly Color SubCategoryLayoutTextUnderlineColor = Color.FromRgb(0, 150, 80);

        #endregion

        #region Brand, resources and messages

        public static string Brand = "Fenravio";

        /// <summary>
        /// Prefix of the app's embedded resources (the assembly name), e.g. "fenravio.SavedImages.x.jpg".
        /// </summary>
        public static string BrandFolderName = "fenravio";

        public static string EmbeddedResourceImageDirectoryPath { get; set; }

        public static List<string> EmbeddedResourceImageNameStrings { get; set; } = new List<string>();

        public static string InternetErrorMessage1 = "Please check your internet connection and try again.";

        #endregion

        #region UI state

        public static RootPage rootPage;
        public static IPage currentPage;
        public static MenuLayout mMenuLayout;
        public static CartLayout mCartLayout;

        /// <summary>
        /// While set, BrowseCategoriesPage and SearchPage keep their content when they disappear.
        /// </summary>
        public static bool shared;

        public static int collectCounter;

        /// <summary>
        /// Cell caches of the FastCell renderers; the views they keep belong to the phone heads,
        /// so the shared code only flushes them when a page goes away.
        /// </summary>
        public class CellCache
        {
            public void FlushAllCaches()
            {
            }
        }

        public static CellCache fastCellCache = new CellCache();
        public static CellCache fastGridCellCache = new CellCache();

        public static List<Promotion> PromotionList = new List<Promotion>();
        public static Product SelectedProduct;
        public static Promotion SelectedPromotion;

        #endregion

        /// <summary>
        /// Called first by the App constructor: every app start begins with clean static state.
        /// </summary>
        public static void Initialize()
        {
            rootPage = null;
            currentPage = null;
            mMenuLayout = null;
            mCartLayout = null;
            shared = false;
            collectCounter = 0;
            fastCellCache = new CellCache();
            fastGridCellCache = new CellCache();
            PromotionList = new List<Promotion>();
            SelectedProduct = null;
            SelectedPromotion = null;
            EmbeddedResourceImageNameStrings = new List<string>();
            // Handlers of the menus of an earlier start must not be called any more.
            AuthenticationStateChanged = null;
        }

        #region Database

        public static SQLiteConnection db;

        /// <summary>
        /// Opens the database file in the phone's storage folder (once per folder) and prepares
        /// every table helper.
        /// </summary>
        public static Task InitializeDb()
        {
            var path = Path.Combine(FileSystem.Current.LocalStorage.Path, "fenravio.db3");
            if (db == null || db.DatabasePath != path)
            {
                db?.Close();
                db = new SQLiteConnection(path);
            }

            UserClassFunctions.Initialize();
            BranchClassFunctions.Initialize();
            StateClassFunctions.Initialize();
            AreaClassFunctions.Initialize();
            BuildingClassFunctions.Initialize();
            BranchBuildingClassFunctions.Initialize();
            AddressClassFunctions.Initialize();
            ProductClassFunctions.Initialize();
            ProductBranchInfoClassFunctions.Initialize();
            PromotionClassFunctions.Initialize();
            FavoritiesClassFunctions.Initialize();
            StampClassFunctions.Initialize();
            UserStampClassFunctions.Initialize();
            StampRewardClassFunctions.Initialize();
            RewardClassFunctions.Initialize();

            return Task.CompletedTask;
        }

        /// <summary>
        /// Drops every table of the local database (the loading page then rebuilds the user row
        /// and syncs everything again).
        /// </summary>
        public static void DropTables()
        {
            var tables = db.QueryScalars<string>("SELECT name FROM sqlite_master WHERE type='table' AND name NOT LIKE 'sqlite_%'");
            foreach (var table in tables)
            {
                db.Execute("DROP TABLE IF EXISTS \"" + table.Replace("\"", "\"\"") + "\"");
            }
        }

        #endregion

        #region Session

        public static event Action AuthenticationStateChanged;

        /// <summary>
        /// Tells the listeners (the menus' SIGN IN / LOG OUT cell) that the user signed in or out.
        /// </summary>
        public static Task AuthenticationStateChange()
        {
            AuthenticationStateChanged?.Invoke();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Signs in with Parse. A wrong user name or password throws ParseException, which the
        /// callers show. A fresh sign-in (notifyStateChange) tells the listeners; signing in again
        /// as the same user (after a profile change) does not.
        /// </summary>
        public static async Task<bool> Login(string username, string password, bool notifyStateChange)
        {
            var user = await ParseUser.LogInAsync(username, password);
            if (user == null || ParseUser.CurrentUser == null)
                return false;

            if (notifyStateChange)
                await AuthenticationStateChange();

            return true;
        }

        /// <summary>
        /// Signs out and forgets what belongs to the session rather than to a user row: the
        /// favourites (restored from the user at the next sign-in), the active branch (chosen
        /// again from the next user's address) and the stamp counts (fetched for the next user);
        /// the cart reminder stops, as nobody is left to remind.
        /// </summary>
        public static async Task Logout()
        {
            await ParseUser.LogOutAsync();
            Cart.CartNotificationToken?.Cancel();
            Cart.CartNotificationToken = null;

            FavoritiesClassFunctions.ResetTable();
            FavoriteModel.FavoriteDictionary?.Clear();
            UserClassFunctions.AddActiveBranchToUser(-1);
            // The next user's stamp counts are fetched from the start.
            UserStampModel.UserStampList.Clear();
            UserClassFunctions.AddUserStampsUpdateDateToUser(DateTime.MinValue);

            mCartLayout?.SetUser();
            await AuthenticationStateChange();
        }

        public static Task<bool> GetNetworkStatus()
        {
            return Task.FromResult(CrossConnectivity.Current.IsConnected);
        }

        /// <summary>
        /// The time in Dubai (the shop's time zone; LocalTime.Offset, UTC+4 unless the time
        /// server said otherwise).
        /// </summary>
        public static DateTime DubaiDateTimeNow => DateTime.SpecifyKind(DateTime.UtcNow + LocalTime.Offset, DateTimeKind.Unspecified);

        #endregion

        #region Feedback prompts

        /// <summary>
        /// From Settings: how many times a user is asked for feedback after a delivery
        /// (NumOfFeedbackPrompts), and the days that must pass between two such prompts
        /// (FeedbackPromptsOffset).
        /// </summary>
        public static double FeedbackPromptsCount;
        public static double FeedbackPromptsOffset;

        private const string UserFeedbackPromptsKey = "FeedbackPromptsCount";
        private const string UserLastFeedbackPromptKey = "LastFeedbackPromptDate";

        /// <summary>
        /// True when the signed-in user has answered fewer delivery prompts than allowed and the
        /// last one is at least FeedbackPromptsOffset days ago. Reads only the cached user, so it
        /// can be waited on from the notification handler.
        /// </summary>
        public static Task<bool> ShouldLogFeedbackPrompt()
        {
            var user = ParseUser.CurrentUser;
            if (user == null)
                return Task.FromResult(false);

            var count = user.ContainsKey(UserFeedbackPromptsKey) ? System.Convert.ToDouble(user[UserFeedbackPromptsKey]) : 0;
            if (count >= FeedbackPromptsCount)
                return Task.FromResult(false);

            if (user.ContainsKey(UserLastFeedbackPromptKey))
            {
                var last = user.Get<DateTime>(UserLastFeedbackPromptKey);
                if ((DateTime.UtcNow - last.ToUniversalTime()).TotalDays < FeedbackPromptsOffset)
                    return Task.FromResult(false);
            }

            return Task.FromResult(true);
        }

        /// <summary>
        /// Counts one answered delivery prompt on the signed-in user.
        /// </summary>
        public static async Task UpdateFeedbackPromptsCount()
        {
            var user = ParseUser.CurrentUser;
            if (user == null)
                return;

            var count = user.ContainsKey(UserFeedbackPromptsKey) ? System.Convert.ToInt32(user[UserFeedbackPromptsKey]) : 0;
            user[UserFeedbackPromptsKey] = count + 1;
            user[UserLastFeedbackPromptKey] = DateTime.UtcNow;
            await user.SaveAsync();
        }

        #endregion

        #region Text helpers

        public static string FirstCharToUpper(string input)
        {
            if (string.IsNullOrEmpty(input))
                return input;
            return char.ToUpper(input[0]) + input.Substring(1);
        }

        public static string GetArrayAsString(List<string> list)
        {
            return string.Join(",", list);
        }

        public class CountryCode
        {
            public string Name { get; set; }
            public string AreaCode { get; set; }
        }

        /// <summary>
        /// International calling codes, one per country, sorted by country name. The codes form a
        /// prefix-free set, so a stored number starts with exactly one of them.
        /// </summary>
        public static List<CountryCode> GetCountryCode()
        {
            return CountryCodes.Select(c => c.Split('|')).Select(c => new CountryCode { Name = c[0], AreaCode = c[1] }).ToList();
        }

        private static readonly string[] CountryCodes =
        {
            "Afghanistan|+93", "Albania|+355", "Algeria|+213", "Andorra|+376", "Angola|+244",
            "Argentina|+54", "Armenia|+374", "Aruba|+297", "Australia|+61", "Austria|+43",
            "Azerbaijan|+994", "Bahamas|+1", "Bahrain|+973", "Bangladesh|+880", "Barbados|+1",
            "Belarus|+375", "Belgium|+32", "Belize|+501", "Benin|+229", "Bhutan|+975",
            "Bolivia|+591", "Bosnia and Herzegovina|+387", "Botswana|+267", "Brazil|+55", "Brunei|+673",
            "Bulgaria|+359", "Burkina Faso|+226", "Burundi|+257", "Cambodia|+855", "Cameroon|+237",
            "Canada|+1", "Cape Verde|+238", "Central African Republic|+236", "Chad|+235", "Chile|+56",
            "China|+86", "Colombia|+57", "Comoros|+269", "Congo|+242", "Costa Rica|+506",
            "Croatia|+385", "Cuba|+53", "Cyprus|+357", "Czech Republic|+420", "Democratic Republic of the Congo|+243",
            "Denmark|+45", "Djibouti|+253", "Dominican Republic|+1", "Ecuador|+593", "Egypt|+20",
            "El Salvador|+503", "Equatorial Guinea|+240", "Eritrea|+291", "Estonia|+372", "Eswatini|+268",
            "Ethiopia|+251", "Fiji|+679", "Finland|+358", "France|+33", "Gabon|+241",
            "Gambia|+220", "Georgia|+995", "Germany|+49", "Ghana|+233", "Greece|+30",
            "Guatemala|+502", "Guinea|+224", "Guinea-Bissau|+245", "Guyana|+592", "Haiti|+509",
            "Honduras|+504", "Hong Kong|+852", "Hungary|+36", "Iceland|+354", "India|+91",
            "Indonesia|+62", "Iran|+98", "Iraq|+964", "Ireland|+353", "Israel|+972",
            "Italy|+39", "Ivory Coast|+225", "Jamaica|+1", "Japan|+81", "Jordan|+962",
            "Kazakhstan|+7", "Kenya|+254", "Kuwait|+965", "Kyrgyzstan|+996", "Laos|+856",
            "Latvia|+371", "Lebanon|+961", "Lesotho|+266", "Liberia|+231", "Libya|+218",
            "Liechtenstein|+423", "Lithuania|+370", "Luxembourg|+352", "Macau|+853", "Madagascar|+261",
            "Malawi|+265", "Malaysia|+60", "Maldives|+960", "Mali|+223", "Malta|+356",
            "Mauritania|+222", "Mauritius|+230", "Mexico|+52", "Moldova|+373", "Monaco|+377",
            "Mongolia|+976", "Montenegro|+382", "Morocco|+212", "Mozambique|+258", "Myanmar|+95",
            "Namibia|+264", "Nepal|+977", "Netherlands|+31", "New Zealand|+64", "Nicaragua|+505",
            "Niger|+227", "Nigeria|+234", "North Korea|+850", "North Macedonia|+389", "Norway|+47",
            "Oman|+968", "Pakistan|+92", "Palestine|+970", "Panama|+507", "Papua New Guinea|+675",
            "Paraguay|+595", "Peru|+51", "Philippines|+63", "Poland|+48", "Portugal|+351",
            "Qatar|+974", "Romania|+40", "Russia|+7", "Rwanda|+250", "Saudi Arabia|+966",
            "Senegal|+221", "Serbia|+381", "Seychelles|+248", "Sierra Leone|+232", "Singapore|+65",
            "Slovakia|+421", "Slovenia|+386", "Somalia|+252", "South Africa|+27", "South Korea|+82",
            "South Sudan|+211", "Spain|+34", "Sri Lanka|+94", "Sudan|+249", "Suriname|+597",
            "Sweden|+46", "Switzerland|+41", "Syria|+963", "Taiwan|+886", "Tajikistan|+992",
            "Tanzania|+255", "Thailand|+66", "Togo|+228", "Trinidad and Tobago|+1", "Tunisia|+216",
            "Turkey|+90", "Turkmenistan|+993", "Uganda|+256", "Ukraine|+380", "United Arab Emirates|+971",
            "United Kingdom|+44", "United States|+1", "Uruguay|+598", "Uzbekistan|+998", "Venezuela|+58",
            "Vietnam|+84", "Yemen|+967", "Zambia|+260", "Zimbabwe|+263"
        };

        #endregion
    }
}

/*
 * Pairs the text shown for one side-menu row with one of fourteen button kinds; the member's name,
 * not its number, forms the icon file name.
 */
namespace fenravio.Common.Objects
{
    /// <summary>
    /// One entry of the side menu. Its icon is "MenuPage_{MenuButtonType}.png".
    /// </summary>
    public class MenuCellItem
    {
        /// <summary>
        /// Renaming a member changes the icon file its rows look for, because the name is built
        /// into that file name.
        /// </summary>
        public enum MenuButtonTypes
        {
            StoreInfo,
            Branches,
            MyProfile,
            Favorites,
            TrackHistory,
            Promotions,
            SuggestProduct,
            CustomerComplaints,
            Logout,
            Categories,
            Laundry,
            Stamps,
            Loyalty,
            ChangeLocation
        }

        public string Name { get; set; }
        public MenuButtonTypes MenuButtonType { get; set; }
    }
}

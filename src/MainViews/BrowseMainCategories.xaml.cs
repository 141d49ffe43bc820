/*
 * Builds a page that stacks a search entry below a header and a list of parent categories below
 * the search, all inside a mid layout. The shared menu and cart layouts are parked just off the
 * left and right screen edges. The constructor hooks header, search and list events and registers
 * pan events on the root page. DisposePage, run from OnDisappearing, unhooks those same handlers
 * and disposes the header, search, cached category cells and list header. Choosing a category
 * opens the categories page, and a completed search opens the search page or shows a not-found
 * alert.
 */
using System;
using System.Threading.Tasks;
using fenravio.Common;
using Objects = fenravio.Common.Objects;
using fenravio.Common.Headers;
using fenravio.Common.Utilities;
using fenravio.Common.ViewCells;
using fenravio.Models.Local;
using fenravio.Models.Remote;
using MR.Gestures;
using Raspberry.Common.Views;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using AbsoluteLayout = Xamarin.Forms.AbsoluteLayout;

namespace fenravio.MainViews
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class BrowseMainCategories
    {

        public MR.Gestures.ListView listView;
        /// <summary>
        /// List header that holds the favourites; the two favourite methods below forward to it.
        /// </summary>
        MainCategoryListHeaderLayout _categoryListViewHeaderAbsoluteLayout;
        Xamarin.Forms.Image promotionImage;

        protected override void OnDisappearing()
        {
            // Teardown runs before the base handler.
            DisposePage();
            base.OnDisappearing();
        }

        public void DisposePage()
        {

            Header.CartButtonClicked -= CartButtonTapped;
            Header.MenuButtonClicked -= MenuButtonTapped;

            Header.Dispose();

            search.SearchCompleted -= SearchEntryCompleted;
            search.Dispose();

            // Undoes the RegisterPanEvents call made at the end of InitializeLayout.
            MyDevice.rootPage.UnregisterPanEvents(mainRelativeLayout);
            listView.ItemSelected -= OnSelection;

            // BuiltCells is reached through the type, so it is shared by every list using
            // CategoryCellNew; it is emptied after each cell is disposed.
            foreach(CategoryCellNew cell in CategoryCellNew.BuiltCells)
            {
                cell.Dispose();
            }
            CategoryCellNew.BuiltCells.Clear();

            _categoryListViewHeaderAbsoluteLayout.Dispose();

            // Detaches the list from CategoryModel.ParentCategoryList and from its template and
            // binding.
            listView.ItemsSource = null;
            listView.ItemTemplate = null;
            listView.BindingContext = null;

        }
        
        void MenuButtonTapped()
        {
            // Passes the mid and main layouts so the shared menu can move them when it toggles.
            MyDevice.mMenuLayout.ActivateOrDeactivateMenu(mMidLayout, mMainLayout);
        }

        void CartButtonTapped()
        {
            MyDevice.mCartLayout.ActivateOrDeactivateCart(mMidLayout, mainRelativeLayout);
        }

        public BrowseMainCategories()
        {
            InitializeComponent();
            mMainLayout = mainRelativeLayout;
            mMenuLayout = MyDevice.mMenuLayout;
            mCartLayout = MyDevice.mCartLayout;
            InitializeLayout();
        }

        void InitializeLayout()
        {
            mMidLayout = new MR.Gestures.RelativeLayout()
            {
                Padding = 0
            };

            mainRelativeLayout.BackgroundColor = Color.FromRgb(245, 245, 245);
            // Pinned at the origin with no size constraint. The search is placed at Header's
            // bottom and the list at the search's bottom, so the vertical stack follows those
            // bounds.
            mainRelativeLayout.Children.Add(mMidLayout, Constraint.Constant(0), Constraint.Constant(0));

            Header = new Header(MyDevice.CategoryHeaderColor, false, true, false, "", "", 
                                default(Color), MyDevice.FontTypes.MyriadProRegular,
                                24, TextAlignment.Center,
                                Color.FromRgb(110, 110, 110), 87);

            Header.CartButtonClicked += CartButtonTapped;
            Header.MenuButtonClicked += MenuButtonTapped;

            search = new Search(MyDevice.CategoryHeaderColor, false, 73, default(Color));

            search.SearchCompleted += SearchEntryCompleted;

            mMidLayout.Children.Add(search,
                                    Constraint.Constant(0),
                                    Constraint.RelativeToView(Header, (parent, sibling) => sibling.Bounds.Bottom)
                                   );

            // The menu is added to mainRelativeLayout after the cart and the list, so it is drawn
            // above them.
            InitializeCartLayout();
            InitializeBottomLayout();

            InitializeMenuLayout();

            MyDevice.rootPage.RegisterPanEvents(mainRelativeLayout);
        }


        void InitializeMenuLayout()
        {
            // X is the negated scaled menu width, which puts the menu just past the left edge; a
            // scaled width of 300 gives x = -300.
            mainRelativeLayout.Children.Add(MyDevice.mMenuLayout, Constraint.Constant(
                MyDevice.GetScaledSize(MyDevice.mMenuLayout.mMenuWidth) * -1)
                                            , Constraint.Constant(0));
            
        }

        async void OnSelection(object sender, SelectedItemChangedEventArgs e)
        {

            // The clear on the next lines raises ItemSelected again with a null item; this check
            // and the cast check end that second call early.
            if (e == null)
            {
                return;
            }
            if (e.SelectedItem as Objects.Category == null)
            {
              return;
            }
            (sender as Xamarin.Forms.ListView).SelectedItem = null;
            MyDevice.rootPage.ShowLoading();
            // Yields for 100 ms after ShowLoading before the categories page is loaded. The chosen
            // category is not passed on.
            await Task.Delay(100);

            MyDevice.rootPage.LoadCategoriesPage();
        }

        void InitializeBottomLayout()
        {
            _categoryListViewHeaderAbsoluteLayout = new MainCategoryListHeaderLayout(true);
            // The main categories by name under the promotions and favourites header; a selected
            // row opens the categories page.
            listView = new MR.Gestures.ListView
            {
                Header = _categoryListViewHeaderAbsoluteLayout,
                ItemsSource = CategoryModel.ParentCategoryList,
                ItemTemplate = new DataTemplate(typeof(TextCell))
            };
            listView.ItemTemplate.SetBinding(TextCell.TextProperty, "Name");
            listView.ItemSelected += OnSelection;
            // Width is a fixed scaled 640. Height fills to 8 scaled units above the screen bottom:
            // a screen height of 1136, a search bottom of 160 and a scaled 8 of 8 give 968.
            mMidLayout.Children.Add(listView, 
                                    Constraint.Constant(0),
                                    Constraint.RelativeToView(search, (parent, sibling) => sibling.Bounds.Bottom),
                                    Constraint.Constant(MyDevice.GetScaledSize(640)),
                                    Constraint.RelativeToView(search, (parent, sibling) => MyDevice.ScreenHeight - sibling.Bounds.Bottom - MyDevice.GetScaledSize(8))
                                    );
        }

        public void RemoveProductFromFavorites(Objects.Product product)
        {
            _categoryListViewHeaderAbsoluteLayout.RemoveProductFromFavoriteList(product);
        }

        public void AddProductToFavorites(Objects.Product product)
        {
            _categoryListViewHeaderAbsoluteLayout.AddProductToFavoriteList(product);
        }

        void InitializeCartLayout()
        {
            // X equals the screen width, so the cart starts just past the right edge.
            mainRelativeLayout.Children.Add(MyDevice.mCartLayout, Constraint.Constant(MyDevice.ScreenWidth), Constraint.Constant(0));
        }
        
        async void SearchEntryCompleted(CustomizableEntry searchEntry)
        {
            MyDevice.rootPage.HideLoading();
            // Queries shorter than three characters, null text, or text equal to the placeholder or
            // the warning below never reach the product search. These checks keep an untouched
            // entry from being searched as literal text.
            if (searchEntry.Text != null && searchEntry.Text.Length >= 3 && searchEntry.Text != searchEntry.Placeholder && searchEntry.Text != "Must be longer than 2 characters!")
            {
                // Fills ProductModel.mSearchProductList, whose count decides the branch below.
                await ProductModel.PopulateSearchProductList(searchEntry.Text);

                if (ProductModel.mSearchProductList.Count == 0)
                {
                    MyDevice.rootPage.HideLoading();
                    AlertClass alert = AlertModel.GetAlert(AlertType.Search_NotFound_Alert);
                    await DisplayAlert(alert.Title, alert.Message, alert.OkText);
                }
                else
                {
                    MyDevice.rootPage.LoadSearchPage(searchEntry.Text, "");
                }
            }
            else
            {
                // The warning is itself an excluded value, so submitting it unchanged lands here
                // again.
                searchEntry.Text = "Must be longer than 2 characters!";
            }
        }
    }
}

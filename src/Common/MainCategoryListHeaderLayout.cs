/*
 * Builds the header shown above a category list: an optional promotion carousel that advances on
 * its own, an optional horizontal strip of favorite products, and a "Categories" label. The
 * constructor creates the carousel only when MyDevice.PromotionList has items, then fills an
 * observable favorites list from FavoriteModel. ModifyLayout positions the strip and label and
 * sets HeightRequest according to which sections are present. Each later change to the favorites
 * list, through AddProductToFavoriteList or RemoveProductFromFavoriteList, updates the strip's
 * visibility and runs the layout again. Dispose unhooks and empties the favorites and nulls the
 * carousel, which also ends the advance loop.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Threading.Tasks;
using fenravio.Common.CustomRenderers;
using fenravio.Common.DataTemplateSelectors;
using fenravio.Common.Objects;
using fenravio.Common.Utilities;
using fenravio.Common.Views;
using fenravio.Models.Local;
using fenravio.Models.Remote;
using fenravio.Views;
using CarouselView.FormsPlugin.Abstractions;
using Microsoft.AppCenter.Crashes;
using Xamarin.Forms;
using XLabs2.Forms.Controls;


namespace fenravio.Common
{
	public class MainCategoryListHeaderLayout : AbsoluteLayout
	{
		/// <summary>
		/// Assigned only in the constructor when isFavoritesActive is true; otherwise it stays
		/// null, as do _favoriteLayout and _productList.
		/// </summary>
		private readonly GridView2 _favoritesGrid;
		private AbsoluteLayout _favoriteLayout;
		private CarouselViewControl _carouselView;
		private ObservableCollection<Product> _productList;
		private CustomizableLabel _favoriteslabel;
		private CustomizableLabel _categoriesLabel;
		/// <summary>
		/// True from half a second before each page advance until one second after it, and false
		/// for the rest of each cycle.
		/// </summary>
		public bool carouselIsMoving;
		/// <summary>
		/// Static, so it is shared by every instance; DisposePromotion disposes each view in it,
		/// then clears it and sets it to null.
		/// </summary>
		public static  System.Collections.Generic.List<CategoryPromotionView> CategoryPromotionViews;
		/// <summary>
		/// Subtracted from HeightRequest only when DisposePromotion is called with
		/// heightChangeNeeded set.
		/// </summary>
		private readonly double _promotionViewHeightRequest = MyDevice.GetScaledSize(320);
		private readonly double _favoritesViewHeightRequest = MyDevice.GetScaledSize(340);
		public MainCategoryListHeaderLayout(bool isFavoritesActive = true)
		{
			WidthRequest = MyDevice.ScreenWidth;
			BackgroundColor = Color.Transparent;
			// Runs first, so the carousel is the first child and sits at the origin above the
			// other sections.
			RepopulateCarouselView();
			_categoriesLabel = new CustomizableLabel
				{
					Text = "Categories",
					TextColor = MyDevice.CategoriesPageCategoryandFavouriteTextColor,
					FontSize = MyDevice.GetScaledSize (28),
					VerticalTextAlignment = TextAlignment.Center,
					HeightRequest = MyDevice.GetScaledSize(40),
					WidthRequest = MyDevice.ScreenWidth,
					FontType = MyDevice.FontTypes.MyriadProRegular,
					BackgroundColor = Color.Transparent
				};
			if (MyDevice.PromotionList.Count > 0) {
				// These bounds are provisional: ModifyLayout adds the label again at a point,
				// which replaces its position.
				AbsoluteLayout.SetLayoutBounds (_categoriesLabel, new Rectangle (MyDevice.GetScaledSize(20), HeightRequest - _categoriesLabel.HeightRequest - MyDevice.GetScaledSize(110),
					MyDevice.ScreenWidth, MyDevice.GetScaledSize(40)));
			} else {
				AbsoluteLayout.SetLayoutBounds (_categoriesLabel, new Rectangle (MyDevice.GetScaledSize(20), HeightRequest - _categoriesLabel.HeightRequest - MyDevice.GetScaledSize(53),
					MyDevice.ScreenWidth, MyDevice.GetScaledSize(40)));
			}
			Children.Add(_categoriesLabel);
			if (isFavoritesActive)
			{
				_favoriteLayout = new AbsoluteLayout() { WidthRequest = MyDevice.ScreenWidth, HeightRequest = MyDevice.GetScaledSize(297) };
				_productList = new ObservableCollection<Product>();
				// Subscribed before the fill loop, so each Add in the loop already triggers a
				// visibility update and a layout pass.
				_productList.CollectionChanged += ProductListOnCollectionChanged;
				UserClassFunctions.GetActiveBranchFromUser();
				// A favorite is kept only if its id is in ProductDictionary, its parent category
				// is in CategoryDictionary, and the product is in store. An exception for one id
				// is reported to App Center and the loop moves on to the next id.
				foreach (var currentProductIdinDictionary in FavoriteModel.FavoriteDictionary)
				{
					try
					{
						if (ProductModel.ProductDictionary.ContainsKey(currentProductIdinDictionary))
						{
							var parentCatID = ProductModel.ProductDictionary[currentProductIdinDictionary].ParentCategory;
							if (CategoryModel.CategoryDictionary.ContainsKey(parentCatID))
							{
								if (ProductModel.ProductDictionary[currentProductIdinDictionary].IsInStore)
								{
									_productList.Add(ProductModel.ProductDictionary[currentProductIdinDictionary]);
								}
							}
						}
					}
					catch (Exception e) {
						Crashes.TrackError (e);
					}
				}
				_favoriteslabel = new CustomizableLabel
				{
					Text = "Favorites",
					TextColor = MyDevice.CategoriesPageCategoryandFavouriteTextColor,
					FontSize = MyDevice.GetScaledSize (28),
					VerticalTextAlignment = TextAlignment.Start,
					HeightRequest = MyDevice.GetScaledSize(40),
					WidthRequest = MyDevice.ScreenWidth,
					FontType = MyDevice.FontTypes.MyriadProRegular,
					BackgroundColor = Color.Transparent
				};
				_favoritesGrid = new GridView2()
				{
					IsHorizontal = true,
					BackgroundColor = Color.Transparent,
					ItemTemplate = new DataTemplate(typeof(ProductCellNew)),
					WidthRequest = MyDevice.ScreenWidth,
					HeightRequest = MyDevice.GetScaledSize(257),
					ItemWidth = MyDevice.GetScaledSize(306) * 0.7,
					ItemHeight = MyDevice.GetScaledSize(377) * 0.7,
					SelectionEnabled = false,
					IsScrollEnabled = true,
					ItemsSource = _productList,
					VerticalOptions = LayoutOptions.Start,
					HorizontalOptions = LayoutOptions.Start,
					ContentPaddingLeft = 0,
					ContentPaddingRight = 0,
					Padding = 0,
					ColumnSpacing = MyDevice.GetScaledSize(10),
					RowSpacing = MyDevice.GetScaledSize(10)
				};
				_favoriteLayout.Children.Add(_favoriteslabel, new Point(MyDevice.GetScaledSize(20),MyDevice.GetScaledSize(6)));
				_favoriteLayout.Children.Add(_favoritesGrid, new Point(0, MyDevice.GetScaledSize(39)));
				ModifyLayout();
				// Hides the strip when no favorite passed the filter.
				_favoriteLayout.IsVisible = _productList.Count != 0;
			}
			// Runs for every instance, so when favorites are active the layout is computed twice
			// in the constructor.
			ModifyLayout();
		}

		void ProductListOnCollectionChanged(object sender, NotifyCollectionChangedEventArgs notifyCollectionChangedEventArgs)
		{
			_favoriteLayout.IsVisible = _productList.Count != 0;
			ModifyLayout();
		}

		/// <summary>
		/// Expects _carouselView to be non-null; Dispose calls it only in that case.
		/// </summary>
		private void DisposePromotion(bool heightChangeNeeded=false)
		{
			if (heightChangeNeeded)
			{
				HeightRequest -= _promotionViewHeightRequest;
			}
			if (CategoryPromotionViews != null)
			{
				foreach (var categoryPromotionView in CategoryPromotionViews)
					categoryPromotionView.Dispose();
				CategoryPromotionViews.Clear();
				CategoryPromotionViews = null;
			}
			_carouselView.Dispose();
			_carouselView = null;
		}
		
		public void Dispose()
		{
			DisposeFavorite ();
			if (_carouselView != null)
				DisposePromotion ();
		}

		private void ModifyLayout()
		{
			var hasPromotions = MyDevice.PromotionList.Count > 0;
			// Counts the list itself, not the strip's visibility; a null list, as when favorites
			// are inactive, counts as having none.
			var hasFavorites = _productList != null && _productList.Count > 0;
			if (hasPromotions)
			{
				if(hasFavorites)
				{
					// With both sections present, the carousel is 280 high, the strip starts 10
					// below it, and the label follows the strip. HeightRequest is the scaled 297 +
					// 40 + 280 + 25.
					Children.Add(_favoriteLayout, new Point(0, MyDevice.GetScaledSize(280) + MyDevice.GetScaledSize(10)));
					Children.Add(_categoriesLabel, new Point(MyDevice.GetScaledSize(20), MyDevice.GetScaledSize(280) + _favoriteLayout.HeightRequest + MyDevice.GetScaledSize(20)));
					HeightRequest = _favoriteLayout.HeightRequest + _categoriesLabel.HeightRequest + MyDevice.GetScaledSize(280) + MyDevice.GetScaledSize(25);
					return;
				}
			}
			if(hasPromotions && !hasFavorites)
			{
				// With promotions but no favorites, the label sits 10 below the 280-high carousel.
				Children.Add(_categoriesLabel, new Point(MyDevice.GetScaledSize(20), MyDevice.GetScaledSize(280) + MyDevice.GetScaledSize(10)));
				HeightRequest = _categoriesLabel.HeightRequest + MyDevice.GetScaledSize(280) + MyDevice.GetScaledSize(10);;
				return;
			}
			if(!hasPromotions)
			{
				if(hasFavorites)
				{
					// With favorites but no promotions, the strip moves to the top and the label
					// goes directly below it.
					Children.Add(_favoriteLayout, new Point(0, MyDevice.GetScaledSize(5)));
					Children.Add(_categoriesLabel, new Point(MyDevice.GetScaledSize(20), _favoriteLayout.HeightRequest + MyDevice.GetScaledSize(10)));
					HeightRequest = _categoriesLabel.HeightRequest + _favoriteLayout.HeightRequest + MyDevice.GetScaledSize(15);
					return;
				}
			}
			// With neither section, only the label remains, 10 from the top.
			Children.Add(_categoriesLabel, new Point(MyDevice.GetScaledSize(20), MyDevice.GetScaledSize(10)));
			HeightRequest = _categoriesLabel.HeightRequest + MyDevice.GetScaledSize(10);
			return;
		}

		private void DisposeFavorite()
		{
			if (_productList != null)
			{
				_productList.CollectionChanged -= ProductListOnCollectionChanged;
			}
			// Emptying the list after unsubscribing stops the clear from triggering another layout
			// pass.
			_productList?.Clear();
			if (_favoritesGrid != null)
			{
				_favoritesGrid.ItemsSource = null;
				_favoritesGrid.ItemTemplate = null;
				_favoritesGrid.BindingContext = null;
			}
		}

		public void RemoveProductFromFavoriteList(Product product)
		{
			// Matches by ProductID and removes only the first match; a product not in the list
			// changes nothing.
			var currentProduct = _productList.FirstOrDefault(p => p.ProductID == product.ProductID);
			if (currentProduct != null)
			{
				_productList.Remove(currentProduct);
			}
		}

		public void AddProductToFavoriteList(Product product)
		{
			// Adds without a duplicate check; the CollectionChanged handler then shows the strip
			// and recomputes the layout.
			_productList.Add(product);
		}

		private void RepopulateCarouselView()
		{
			if (MyDevice.PromotionList.Count == 0)
				return;
			var selector = new PromotionCarouselViewDataTemplateSelector()
			{
				CategoryPromotionViewTemplate = new DataTemplate(typeof(CategoryPromotionView)),
				CategoryNoPromotionViewTemplate = new DataTemplate(typeof(CategoryNoPromotionView))
			};
			_carouselView = new CarouselViewControl
			{ 
				WidthRequest = MyDevice.ScreenWidth, 
				HeightRequest = MyDevice.GetScaledSize(280),
				Position = 0, InterPageSpacing = 0, 
				Orientation = CarouselViewOrientation.Horizontal, 
				ShowIndicators = true,
				ShowArrows = false,
				ItemTemplate = selector,
				ItemsSource = MyDevice.PromotionList
			};

			Children.Add(_carouselView, new Point(0, 0));
			// Fire-and-forget async void; any exception in the loop is reported to App Center
			// instead of being thrown to the caller.
			StartMoving();
		}
		private async void StartMoving()
		{
			try
			{
				// The loop ends after Dispose nulls _carouselView or when the item source becomes
				// empty. Each pass takes about 5 seconds: 1 s, then 3.5 s, then 0.5 s.
				while (_carouselView != null && _carouselView?.ItemsSource != null && _carouselView.ItemsSource.Cast<object>().Any())
				{
					await Task.Delay(1000);
					carouselIsMoving = false;
					await Task.Delay(3500);
					// Dispose may have cleared _carouselView during the 3.5 s or the 0.5 s wait, so
					// it is checked again before use.
					if (_carouselView != null && _carouselView.ItemsSource != null)
					{
						carouselIsMoving = true;
						await Task.Delay(500);
						if (_carouselView == null)
							break;
						var count = _carouselView.ItemsSource.Cast<object>().Count();
						// Wraps back to the first page: with 3 promotions, position 2 becomes (2 +
						// 1) % 3 = 0.
						_carouselView.Position = (_carouselView.Position + 1) % count;
					}
				}
			}
			catch (Exception e) {
				Crashes.TrackError (e);
			}
		}

		public void RefreshGrid()
		{
			// Needs favorites to be active, since _favoritesGrid is only created in that case.
			_favoritesGrid.ReloadData();
		}
	}
}

/*
 * Shows a bound list of products in a two-column grid of ProductCellNew cells. The view's
 * BindingContext is the product list, and each binding change hands that list to the grid. Each
 * instance also adds itself to BrowseProductsPage.SubCategoryViews, creating that list on first
 * use. Dispose releases the grid's items, template and context.
 */
using System;
using System.Collections.Generic;
using fenravio.Common.Objects;
using fenravio.Common.Utilities;
using fenravio.MainViews;
using TwinTechs.Controls;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using XLabs2.Forms.Controls;
using FFImageLoading.Forms;

namespace fenravio
{
    [Preserve(AllMembers = true)]
    public class SubCategoryView : AbsoluteLayout
    {
        GridView2 _productGrid;


        private List<Product> _products
        {
            get
            {
                // Any BindingContext that is not a List<Product> makes this cast throw.
                return (List<Product>)BindingContext;
            }
        }
        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();

            // A null context keeps the grid's current items.
            if (_products == null)
            {
                return;
            }

            _productGrid.ItemsSource = _products;

        }

        public SubCategoryView()
        {
            if(fenravio.MainViews.BrowseProductsPage.SubCategoryViews == null)
            {
                fenravio.MainViews.BrowseProductsPage.SubCategoryViews = new List<SubCategoryView>();
            }

            if (!fenravio.MainViews.BrowseProductsPage.SubCategoryViews.Contains(this))
            {
                fenravio.MainViews.BrowseProductsPage.SubCategoryViews.Add(this);
            }

            // Two items of scaled width 306 plus one 8 spacing give 620, which fits inside the
            // grid's scaled 632 width.
            _productGrid = new GridView2
            {
                ItemTemplate = new DataTemplate(typeof(ProductCellNew)),
                WidthRequest = MyDevice.GetScaledSize(632),
                RowSpacing = MyDevice.GetScaledSize(10),
                ItemWidth = MyDevice.GetScaledSize(306),
                ItemHeight = MyDevice.GetScaledSize(367),
                SelectionEnabled = false,
                IsScrollEnabled = true,
                MaxItemsPerRow = 2,
                HorizontalOptions = LayoutOptions.Center,
                ContentPaddingLeft = 0,
                ContentPaddingRight = 0,
                Padding = 0,
                ColumnSpacing = MyDevice.GetScaledSize(8)
            };

            // The rectangle is in absolute units because the flags are None. Its height removes
            // scaled 170 and 64, and HeightRequest below removes scaled 234, the sum of those two.
            Children.Add(_productGrid, new Rectangle(0, 0, MyDevice.ScreenWidth, MyDevice.ScreenHeight - MyDevice.GetScaledSize(170) - (MyDevice.GetScaledSize(64))), AbsoluteLayoutFlags.None);

            WidthRequest = MyDevice.ScreenWidth;
            HeightRequest = MyDevice.ScreenHeight - MyDevice.GetScaledSize(234);

        }

        public void Dispose()
        {

            _productGrid.ItemsSource = null;
            _productGrid.ItemTemplate = null;

            _productGrid.BindingContext = null;

        }

        void OnScroll(object sender, ControlScrollEventArgs e)
        {

        }
    }

}

/*
 * A list cell that shows a product's image and, when its button is tapped, passes that product's
 * ID to the add-to-cart popup as the chosen stamp reward. The image is refreshed whenever the
 * binding context changes, and a context that is not a Product is ignored.
 */
using System;
using fenravio.Common.Objects;
using fenravio.Common.Utilities;
using fenravio.Models.Remote;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace fenravio.Stamp
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SelectableStampProductCell : ViewCell
    {

        public SelectableStampProductCell()
        {
            InitializeComponent();
        }

        void OnBindingContextChanged(object sender, EventArgs e)
        {
            SetImageSource();
            
        }

        void SetImageSource()
        {
            
            Product product = (BindingContext as Product);
            if (product == null)
            {
                return;
            }
            Models.Remote.ImageModel.SetImageSource(ImageView, product.ImageName, product.ProductImagePath, product.ProductImageEnviromentPath);
        }


        void SelectButton_OnClicked(object sender, EventArgs e)
        {
            // The handler detaches itself so further taps do nothing. It is re-attached only when
            // no product is bound.
            SelectButton.Clicked -= SelectButton_OnClicked;
            Product product = (BindingContext as Product);

            if (product == null)
            {

                SelectButton.Clicked += SelectButton_OnClicked;
                return;
            }
            AddToCartPopUpPage.SelectStampRewardProduct(product.ProductID);
        }

    }
}

/*
 * Shows a popup for one product with a stamp, loading the product image into ImageView and
 * offering two exits: opening the stamp cards or the cart. Setting the binding context to the page
 * itself lets the binding-context handler load the image, and disappearing releases the image,
 * binding context and content.
 */
using fenravio.Common;
using System;
using fenravio.Models.Remote;
using Rg.Plugins.Popup.Pages;
using fenravio.Models.Local;
using Rg.Plugins.Popup.Services;
using fenravio.Common.Utilities;
using Xamarin.Forms.Xaml;

namespace fenravio.Stamp
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class CongratsDiscountItemPopUpPage : PopupPage, IDisposable
	{
		public fenravio.Common.Objects.Product Product { get; set; }

		StampClass _stamp;

		public CongratsDiscountItemPopUpPage(fenravio.Common.Objects.Product product, StampClass stamp)
		{
			_stamp = stamp;
			// Product is set before InitializeComponent and the binding context so bindings and
			// the image lookup find it.
			this.Product = product;

			InitializeComponent();


			this.BindingContext = this;
		}

		void OnBindingContextChanged (object sender, EventArgs e)
		{
			SetImageSource();
		}

		void SetImageSource ()
		{
			ImageModel.SetImageSource(ImageView, Product.ImageName, Product.ProductImagePath, Product.ProductImageEnviromentPath);

		}



		protected override void OnDisappearing()
		{
			// Clearing Content here means a disappeared instance shows nothing if reused.
			Dispose ();
			base.OnDisappearing();
		}

		public void Dispose ()
		{

			this.ImageView.Source = null;
			BindingContext = null;
			Content = null;

		}

		async void ViewCardsButton_Clicked(object sender, EventArgs e) {
			
			// Every popup is closed first, so the stamp cards open with none left above them.
			await PopupNavigation.Instance.PopAllAsync (true);
			await MenuLayoutGridViewHeader.OpenStampCards ();
		}
			

		protected override bool OnBackButtonPressed()
		{
			// Returning true swallows the hardware back button; with background taps also
			// disabled, the two buttons are the only ways out.
			return true;
		}

		void GoToCartButton_Clicked(object sender, EventArgs e) {
				

			// PopAllAsync is not awaited, so the cart flag and page load start while popups are
			// still closing.
			PopupNavigation.Instance.PopAllAsync (true);
			MyDevice.rootPage.ShouldCartOpen = true;
			MyDevice.rootPage.LoadCategoriesPage ();

		}
	}
}

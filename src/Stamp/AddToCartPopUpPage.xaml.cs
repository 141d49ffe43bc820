/*
 * Shows the products a stamp card can be redeemed for and redeems the one the user picks. The
 * constructor loads the products for the stamp and binds the page to itself. A pick arrives
 * through the static SelectStampRewardProduct, which raises a static event that this page
 * subscribes to in its constructor. The handler records the reward locally, resets the card, adds
 * the product to the cart and then shows the congratulations popup. Disappearing disposes the
 * page, which unsubscribes it so a closed page no longer reacts to picks.
 */
using System;
using System.Collections.Generic;
using fenravio.Common;
using fenravio.Common.CustomRenderers;
using fenravio.Common.Utilities;
using fenravio.Models.Remote;
using Parse;
using Rg.Plugins.Popup.Animations;
using Rg.Plugins.Popup.Enums;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Button = Xamarin.Forms.Button;
using Label = Xamarin.Forms.Label;
using fenravio.Common.Objects;
using Product = fenravio.Common.Objects.Product;
using FFImageLoading.Forms;
using fenravio.Stamp;
using fenravio.Models.Local;




namespace fenravio.Stamp
{
	[XamlCompilation (XamlCompilationOptions.Compile)]
	public partial class AddToCartPopUpPage : PopupPage, IDisposable
	{

		public List<Product> StampProducts { get; set; }

		private StampClass _stamp;
		private UserStampClass _userStamp;

		/// <summary>
		/// Static, so code without a reference to the page can raise it, and every subscribed
		/// instance receives each id.
		/// </summary>
		public static event Action<string> StampRewardProductSelected;

		public AddToCartPopUpPage (StampClass stamp, UserStampClass userStamp)
		{
			_stamp = stamp;
			_userStamp = userStamp;

			StampProducts = StampModel.GetStampProducts(_stamp);

			InitializeComponent();
			BindingContext = this;

			StampRewardProductSelected += OnStampRewardProductSelected;
		}

		public static void SelectStampRewardProduct(string productId)
		{
			StampRewardProductSelected?.Invoke(productId);
		}


		private async void OnStampRewardProductSelected(string productId)
		{
			var selectedStampReward = new StampRewardClass
			{
				// Kept only on the phone, so the phone names it.
				objectId = Guid.NewGuid().ToString(),
				ProductId = productId,
				StampId = _stamp.objectId,
				UserId = ParseUser.CurrentUser?.ObjectId
			};
			StampRewardClassFunctions.AddStampReward(selectedStampReward);
			// The card resets, as CongratsDiscountItemPopUpPage tells the user.
			await UserStampModel.AddUserStamp(_stamp.objectId, 0);

			// productId must be a key of ProductDictionary, or the indexer throws.
			var product = ProductModel.ProductDictionary[productId];
			await Cart.Instance.AddCartProduct(product);

			// Clears this popup and any popups beneath it, so the congratulations popup is pushed
			// onto an empty popup stack.
			await PopupNavigation.Instance.PopAllAsync(true);
			await PopupNavigation.Instance.PushAsync(new CongratsDiscountItemPopUpPage(product, _stamp), true);
		}


		protected override void OnDisappearing()
		{
			Dispose();
			base.OnDisappearing();
		}

		public void Dispose()
		{
			StampRewardProductSelected -= OnStampRewardProductSelected;

			StampProducts.Clear();
			// After this, StampProducts is null and the page no longer holds its list or content.
			StampProducts = null;

			BindingContext = null;
			Content = null;
		}



		async void CancelButton_Clicked(object sender, EventArgs e)
		{			
			await PopupNavigation.Instance.PopAsync(true);
		}


		protected override bool OnBackButtonPressed()
		{
			PopupNavigation.Instance.PopAsync(true);
			return true;
		}

	}
}

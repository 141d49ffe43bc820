/*
 * Shows a stamp-card result popup whose message depends on whether a reward was just redeemed and
 * whether the user's stamp count now exactly matches the card's count. The constructor stores its
 * four inputs, then fills the labels. Okay either closes every popup and bumps the card's
 * ChangeTriggerCounter, or, for a just-completed card, replaces them with a DiscountItemPopUpPage.
 */
using fenravio.Models.Local;
using Rg.Plugins.Popup.Pages;
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace fenravio.Stamp
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class CongratsStampAddPopUpPage : PopupPage, IDisposable
	{
		StampClass Stamp { get; set; }
		private UserStampClass _userStamp;

		private int _stampCounter;
		private bool _shouldGetReward;
		public CongratsStampAddPopUpPage(StampClass stamp, UserStampClass userStamp, int stampCounter, bool shouldGetReward)
		{
		 	Stamp = stamp;
			_userStamp = userStamp;
			_stampCounter = stampCounter;
			_shouldGetReward = shouldGetReward;
			InitializeComponent();
			// Must follow InitializeComponent, because Label1 and Label2 exist only after it runs.
			SetLabelValues();
		}

		void SetLabelValues()
        {
			if (_shouldGetReward)
            {
				Label1.Text = "You have received your Discount Item!";
				Label2.Text = "Your Stamp Card will now reset so you can use it again.";
            }
            else
            {
				Label1.Text = _stampCounter.ToString() + " new Stamps have been added to your card successfully.";

				// Completion is exact equality, so a user count above Stamp.Count hides Label2
				// like any incomplete card.
				if(Stamp.Count == _userStamp.Count)
                {
					Label2.Text = "Card is now complete! Your Discount item is now available";
                }
                else
                {
					Label2.IsVisible = false;

				}
            }
        }

        protected override void OnDisappearing()
        {
            Dispose();
            base.OnDisappearing();
        }

        public void Dispose()
        {
            BindingContext = null;
            Content = null;
        }

        protected override bool OnBackButtonPressed()
        {
            // Returning true consumes the back press, so the popup closes only through Okay.
            return true;
        }

		async void OkayButton_Clicked(object sender, EventArgs e)
		{
			// Mirrors the completion test above: the discount page opens only when the "Card is
			// now complete" message was shown.
			if (_shouldGetReward || Stamp.Count != _userStamp.Count)
			{

				await Rg.Plugins.Popup.Services.PopupNavigation.Instance.PopAllAsync(true);

				Stamp.ChangeTriggerCounter += 1;
			}
			else
			{
				DiscountItemPopUpPage discountItemPopUpPage = new DiscountItemPopUpPage(Stamp, _userStamp);

				await Rg.Plugins.Popup.Services.PopupNavigation.Instance.PopAllAsync(true);
				
				await Rg.Plugins.Popup.Services.PopupNavigation.Instance.PushAsync(discountItemPopUpPage, true);
			}
		}
	}
}

/*
 * Shows one stamp card's image in a popup. The constructor stores the stamp, builds the XAML and
 * binds the page to itself. The binding-context handler then loads the image from the stamp's
 * ImageId. The OK button and the back button both pop the popup, and disappearing clears the
 * image, binding and content.
 */
using System;
using Rg.Plugins.Popup.Animations;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using fenravio.Common.Utilities;
using fenravio.Models.Local;
using fenravio.Models.Remote;
using Thickness = Xamarin.Forms.Thickness;

namespace fenravio.Stamp
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class StampCardAvailablePopUpPage : PopupPage, IDisposable
	{
		public StampClass StampClass { get; set; }

		public StampCardAvailablePopUpPage(StampClass stamp)
		{
		    // Assigned before BindingContext, so image loading triggered by the binding change can
		    // read ImageId.
		    StampClass = stamp;

            InitializeComponent ();

            BindingContext = this;
		}

		private void OnBindingContextChanged(object sender, EventArgs e)
		{
		    SetImageSource();
		}

		private void SetImageSource()
		{
		    var imageFilename = StampClass.ImageId + ".jpg";
		    // For ImageId 42: "42.jpg", then local-storage path ".../SavedImages/42.jpg", then
		    // embedded name "<BrandFolderName>.SavedImages.42.jpg".
		    var secondaryFile = PCLStorage.FileSystem.Current.LocalStorage.Path + "/SavedImages/" + imageFilename;
		    var embeddedFileName = MyDevice.BrandFolderName + ".SavedImages." + imageFilename;
		    ImageModel.SetImageSource(ImageView, imageFilename, secondaryFile, embeddedFileName);
        }

		protected override void OnDisappearing()
		{
		    // Runs on every disappearance, so a reshown instance has no content.
		    Dispose();
		    base.OnDisappearing();
		}

		public void Dispose()
		{
		    ImageView.Source = null;
		    BindingContext = null;
		    Content = null;
		}

		void OkayButton_Clicked(object sender, EventArgs e)
		{
			// Closes the popup screen.
			PopupNavigation.Instance.PopAsync(true);
		}

		protected override bool OnBackButtonPressed()
		{
			// Closes the popup screen.
			PopupNavigation.Instance.PopAsync(true);
			// True marks the press handled, so only the popup pop runs.
			return true;
		}
	}
}

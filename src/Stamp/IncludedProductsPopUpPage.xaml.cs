/*
 * Shows a stamp's products in a popup, and clears the page's binding and content each time it
 * disappears.
 */
using System;
using fenravio.Common;
using fenravio.Common.Objects;
using fenravio.Models.Local;
using fenravio.Models.Remote;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace fenravio.Stamp
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class IncludedProductsPopUpPage : Rg.Plugins.Popup.Pages.PopupPage, IDisposable
    {
        private StampClass _stamp;
        public System.Collections.Generic.List<Product> StampProducts { get; set; }
        public IncludedProductsPopUpPage(StampClass stamp)
        {
            _stamp = stamp;
            // The list is filled before InitializeComponent and the BindingContext assignment, so
            // bindings to StampProducts find it at once.
            StampProducts = StampModel.GetStampProducts(_stamp);
            InitializeComponent();
            BindingContext = this;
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
            // Pops this popup with animation, without awaiting it; returning true stops the
            // default back handling.
            PopupNavigation.Instance.PopAsync(true);
            return true;
        }
    }
}

/*
 * Code-behind for a view derived from Common.BorderAbsoluteLayout, whose content is defined in its
 * XAML markup, compiled at build time.
 */
using Rg.Plugins.Popup.Pages;
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace fenravio.Stamp
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class NoStampSelectedPopUpPage : Common.BorderAbsoluteLayout, IDisposable
    {
        public NoStampSelectedPopUpPage()
        {
            // Builds the controls declared in the XAML, so none of them exist before this call
            // returns.
            InitializeComponent();
        }

        public void Dispose()
        {
            
        }

        private void GotItButton_Clicked(object sender, EventArgs e)
        {
            
        }
    }
}

/*
 * Lets the user edit the single order note kept on the shared cart, in a modal popup page. The
 * editor is filled from the cart's current note when the popup is built, so a popup built after a
 * save shows the saved text. Only the save handler writes back. Both buttons pop the topmost popup
 * from the plugin's navigation stack. Handlers are attached in the constructor and detached when
 * the page disappears.
 */
using System;
using fenravio.Common.Objects;
using fenravio.Common.Utilities;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;

namespace fenravio.Common
{
    /// <summary>
    /// Popup opened from the cart's note button: an editor holding Cart.Instance.Note; Save stores
    /// the typed text as the order note and closes, Cancel closes without a change.
    /// </summary>
    public class OrderNotePopupView : PopupPage
    {
        private readonly Editor _noteEditor;
        private readonly Button _saveButton;
        private readonly Button _cancelButton;

        public OrderNotePopupView()
        {
            // The note is read once here, so later changes to the cart's note do not reach an
            // editor that is already open.
            _noteEditor = new Editor
            {
                Text = Cart.Instance.Note,
                Placeholder = "Write a note for your order",
                HeightRequest = MyDevice.GetScaledSize(200)
            };

            _saveButton = new Button { Text = "Save" };
            _saveButton.Clicked += SaveButtonClicked;

            _cancelButton = new Button { Text = "Cancel" };
            _cancelButton.Clicked += CancelButtonClicked;

            Content = new StackLayout
            {
                BackgroundColor = Color.White,
                Margin = MyDevice.GetScaledSize(40),
                Padding = MyDevice.GetScaledSize(20),
                VerticalOptions = LayoutOptions.Center,
                Children =
                {
                    new Label { Text = "ORDER NOTE", FontAttributes = FontAttributes.Bold },
                    _noteEditor,
                    new StackLayout
                    {
                        Orientation = StackOrientation.Horizontal,
                        HorizontalOptions = LayoutOptions.Center,
                        Children = { _cancelButton, _saveButton }
                    }
                }
            };
        }

        private async void SaveButtonClicked(object sender, EventArgs e)
        {
            // Trimming means a note of only spaces is stored as empty, and a null editor text also
            // becomes an empty string rather than null.
            Cart.Instance.Note = _noteEditor.Text?.Trim() ?? string.Empty;
            // Pops whichever popup is on top of the stack, which is this page while it is showing.
            await PopupNavigation.Instance.PopAsync();
        }

        private async void CancelButtonClicked(object sender, EventArgs e)
        {
            await PopupNavigation.Instance.PopAsync();
        }

        protected override void OnDisappearing()
        {
            // Detaches the handlers wired in the constructor, so the buttons no longer hold
            // delegates to this page once it leaves the screen.
            _saveButton.Clicked -= SaveButtonClicked;
            _cancelButton.Clicked -= CancelButtonClicked;
            base.OnDisappearing();
        }
    }
}

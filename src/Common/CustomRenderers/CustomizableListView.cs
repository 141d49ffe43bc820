using Xamarin.Forms;

namespace fenravio.Common.CustomRenderers
{
    /// <summary>
    /// A ListView whose selection highlight can be switched off (only the phone renderers drew
    /// it); taps still select the row and raise ItemTapped.
    /// </summary>
    public class CustomizableListView : ListView
    {
        public static readonly BindableProperty IsSelectionEnabledProperty =
            BindableProperty.Create("IsSelectionEnabled", typeof(bool), typeof(CustomizableListView), true);

        public bool IsSelectionEnabled
        {
            get { return (bool)GetValue(IsSelectionEnabledProperty); }
            set { SetValue(IsSelectionEnabledProperty, value); }
        }

        /// <summary>
        /// The space between rows. Only the phone renderers drew it.
        /// </summary>
        public static readonly BindableProperty RowSpacingProperty =
            BindableProperty.Create("RowSpacing", typeof(double), typeof(CustomizableListView), 0.0);

        public double RowSpacing
        {
            get { return (double)GetValue(RowSpacingProperty); }
            set { SetValue(RowSpacingProperty, value); }
        }
    }
}

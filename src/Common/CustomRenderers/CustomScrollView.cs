using Xamarin.Forms;

namespace fenravio.Common.CustomRenderers
{
    /// <summary>
    /// A ScrollView that can hide its scroll bars.
    /// </summary>
    public class CustomScrollView : ScrollView
    {
        public static readonly BindableProperty HideScrollBarProperty =
            BindableProperty.Create("HideScrollBar", typeof(bool), typeof(CustomScrollView), false,
                propertyChanged: OnHideScrollBarChanged);

        public bool HideScrollBar
        {
            get { return (bool)GetValue(HideScrollBarProperty); }
            set { SetValue(HideScrollBarProperty, value); }
        }

        static void OnHideScrollBarChanged(BindableObject bindable, object oldvalue, object newvalue)
        {
            var scrollView = (CustomScrollView)bindable;
            var visibility = (bool)newvalue ? ScrollBarVisibility.Never : ScrollBarVisibility.Default;
            scrollView.HorizontalScrollBarVisibility = visibility;
            scrollView.VerticalScrollBarVisibility = visibility;
        }
    }
}

using Xamarin.Forms;

namespace fenravio.Common.CustomRenderers
{
    /// <summary>
    /// A Picker with its own colours for the chosen text and for the hint (the Title shown while
    /// nothing is chosen).
    /// </summary>
    public class CustomPicker : Picker
    {
        public static readonly BindableProperty CustomTextColorProperty =
            BindableProperty.Create("CustomTextColor", typeof(Color), typeof(CustomPicker), Color.Default);

        public Color CustomTextColor
        {
            get { return (Color)GetValue(CustomTextColorProperty); }
            set { SetValue(CustomTextColorProperty, value); }
        }

        public static readonly BindableProperty HintTextColorProperty =
            BindableProperty.Create("HintTextColor", typeof(Color), typeof(CustomPicker), Color.Default,
                propertyChanged: (bindable, oldvalue, newvalue) => ((CustomPicker)bindable).TitleColor = (Color)newvalue);

        public Color HintTextColor
        {
            get { return (Color)GetValue(HintTextColorProperty); }
            set { SetValue(HintTextColorProperty, value); }
        }
    }
}

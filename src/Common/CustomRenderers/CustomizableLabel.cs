using fenravio.Common.Utilities;
using Xamarin.Forms;

namespace fenravio.Common.CustomRenderers
{
    /// <summary>
    /// A Label whose font, underline, strike-through and line spacing are set through properties.
    /// The phone renderers that drew these are not part of the shared code, so each property is
    /// mapped onto what Xamarin.Forms' own Label offers.
    /// </summary>
    public class CustomizableLabel : Label
    {
        public static readonly BindableProperty FontTypeProperty =
            BindableProperty.Create(
                propertyName: "FontType",
                returnType: typeof(MyDevice.FontTypes),
                declaringType: typeof(CustomizableLabel),
                defaultValue: default(MyDevice.FontTypes),
                defaultBindingMode: BindingMode.OneWay,
                propertyChanged: OnFontTypeChanged);

        public MyDevice.FontTypes FontType
        {
            get { return (MyDevice.FontTypes)GetValue(FontTypeProperty); }
            set { SetValue(FontTypeProperty, value); }
        }

        public static readonly BindableProperty UnderlineEnabledProperty =
            BindableProperty.Create(
                propertyName: "UnderlineEnabled",
                returnType: typeof(bool),
                declaringType: typeof(CustomizableLabel),
                defaultValue: false,
                defaultBindingMode: BindingMode.OneWay,
                propertyChanged: OnDecorationChanged);

        public bool UnderlineEnabled
        {
            get { return (bool)GetValue(UnderlineEnabledProperty); }
            set { SetValue(UnderlineEnabledProperty, value); }
        }

        public static readonly BindableProperty StrikeThroughTextEnabledProperty =
            BindableProperty.Create(
                propertyName: "StrikeThroughTextEnabled",
                returnType: typeof(bool),
                declaringType: typeof(CustomizableLabel),
                defaultValue: false,
                defaultBindingMode: BindingMode.OneWay,
                propertyChanged: OnDecorationChanged);

        public bool StrikeThroughTextEnabled
        {
            get { return (bool)GetValue(StrikeThroughTextEnabledProperty); }
            set { SetValue(StrikeThroughTextEnabledProperty, value); }
        }

        public static readonly BindableProperty LineSpacingMultiplierProperty =
            BindableProperty.Create(
                propertyName: "LineSpacingMultiplier",
                returnType: typeof(float),
                declaringType: typeof(CustomizableLabel),
                defaultValue: 1f,
                defaultBindingMode: BindingMode.OneWay,
                propertyChanged: OnLineSpacingMultiplierChanged);

        public float LineSpacingMultiplier
        {
            get { return (float)GetValue(LineSpacingMultiplierProperty); }
            set { SetValue(LineSpacingMultiplierProperty, value); }
        }

        static void OnFontTypeChanged(BindableObject bindable, object oldvalue, object newvalue)
        {
            // The font family is named after the enum member, e.g. MyriadProBold.
            ((CustomizableLabel)bindable).FontFamily = newvalue.ToString();
        }

        static void OnDecorationChanged(BindableObject bindable, object oldvalue, object newvalue)
        {
            var label = (CustomizableLabel)bindable;
            var decorations = TextDecorations.None;
            if (label.UnderlineEnabled)
                decorations |= TextDecorations.Underline;
            if (label.StrikeThroughTextEnabled)
                decorations |= TextDecorations.Strikethrough;
            label.TextDecorations = decorations;
        }

        static void OnLineSpacingMultiplierChanged(BindableObject bindable, object oldvalue, object newvalue)
        {
            ((CustomizableLabel)bindable).LineHeight = (float)newvalue;
        }
    }
}

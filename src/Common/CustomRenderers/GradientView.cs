using Xamarin.Forms;

namespace fenravio.Common.CustomRenderers
{
    public enum GradientDirection
    {
        TopToBottom
    }

    /// <summary>
    /// A view filled with a linear gradient of GradientColors from top to bottom, drawn as the
    /// background brush.
    /// </summary>
    public class GradientView : ContentView
    {
        public static readonly BindableProperty DirectionProperty =
            BindableProperty.Create("Direction", typeof(GradientDirection), typeof(GradientView), GradientDirection.TopToBottom,
                propertyChanged: (bindable, oldvalue, newvalue) => ((GradientView)bindable).UpdateBackground());

        public GradientDirection Direction
        {
            get { return (GradientDirection)GetValue(DirectionProperty); }
            set { SetValue(DirectionProperty, value); }
        }

        public static readonly BindableProperty GradientColorsProperty =
            BindableProperty.Create("GradientColors", typeof(Color[]), typeof(GradientView), null,
                propertyChanged: (bindable, oldvalue, newvalue) => ((GradientView)bindable).UpdateBackground());

        public Color[] GradientColors
        {
            get { return (Color[])GetValue(GradientColorsProperty); }
            set { SetValue(GradientColorsProperty, value); }
        }

        void UpdateBackground()
        {
            if (GradientColors == null || GradientColors.Length == 0)
            {
                Background = null;
                return;
            }

            // TopToBottom, the only direction, runs from the top edge to the bottom edge.
            var start = new Point(0, 0);
            var end = new Point(0, 1);

            // The colours are spread evenly from start to end.
            var stops = new GradientStopCollection();
            for (int i = 0; i < GradientColors.Length; i++)
            {
                float offset = GradientColors.Length == 1 ? 0 : (float)i / (GradientColors.Length - 1);
                stops.Add(new GradientStop(GradientColors[i], offset));
            }

            Background = new LinearGradientBrush(stops, start, end);
        }
    }
}

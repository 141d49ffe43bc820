/*
 * Shows one line of opening hours, such as "Monday: 09:00 - 22:00", as a single centered label
 * whose formatted text has three spans: a bold day name, the opening time and the closing time.
 * InitializeCell builds the spans once, and SetupCell rewrites only their texts from the
 * ActiveHours bound as BindingContext.
 */
using System;
using fenravio.Common.Objects;
using fenravio.Common.Utilities;
using fenravio.Common.CustomRenderers;
using Xamarin.Forms;
using TwinTechs.Controls;

namespace fenravio.Common.ViewCells
{
	public class TimingCell : FastCell
	{
	    private Span _daySpan;
	    private Span _openHourSpan;
	    private Span _closeHourSpan;

	    private ActiveHours _activeHour => (ActiveHours) BindingContext;

		protected override void InitializeCell()
		{
		    var mainView = new AbsoluteLayout
		    {
		        WidthRequest = MyDevice.GetScaledSize(498),
		        HeightRequest = MyDevice.GetScaledSize(32),
		        BackgroundColor = Color.White
		    };

		    _daySpan = new Span()
		    {
		        FontSize = MyDevice.GetScaledFontSize(24),
                FontAttributes = FontAttributes.Bold,
		        ForegroundColor = Color.FromHex("3f3f3f")
		    };

		    _openHourSpan = new Span()
		    {
                FontSize = MyDevice.GetScaledFontSize(24),
                ForegroundColor = Color.FromHex("3f3f3f")
            };

		    _closeHourSpan = new Span()
		    {
                FontSize = MyDevice.GetScaledFontSize(24),
                ForegroundColor = Color.FromHex("3f3f3f")
            };

		    // Spans render in the order they are added, so day, opening and closing times appear
		    // left to right. The ": " and " - " separators are added in SetupCell.
		    var formattedString = new FormattedString();
		    formattedString.Spans.Add(_daySpan);
		    formattedString.Spans.Add(_openHourSpan);
		    formattedString.Spans.Add(_closeHourSpan);

		    var label = new CustomizableLabel
		    {
		        WidthRequest = MyDevice.GetScaledSize(498),
                HeightRequest = MyDevice.GetScaledSize(32),
                BackgroundColor = Color.Transparent,
                VerticalTextAlignment = TextAlignment.Center,
                HorizontalTextAlignment = TextAlignment.Center,
                FontType = MyDevice.FontTypes.CalibriRegular,
		        FormattedText = formattedString
		    };

	        // A default Point places the label at the origin, where its 498x32 size fills the
	        // whole layout.
	        mainView.Children.Add(label, new Point());

	        View = mainView;
        }

		protected override void SetupCell(bool isRecycled)
		{
		    // Enum.GetName maps the day value to its DayOfWeek name, so 1 gives "Monday". A value
		    // with no DayOfWeek name yields null, which concatenates as empty and leaves just ":
		    // ". There is no null check here, so an ActiveHours must be bound before this runs.
		    _daySpan.Text = Enum.GetName(typeof(DayOfWeek), _activeHour.DayofWeek) + ": ";
		    _openHourSpan.Text = _activeHour.Open + " - ";
		    _closeHourSpan.Text = _activeHour.Close;
		}
	}
}

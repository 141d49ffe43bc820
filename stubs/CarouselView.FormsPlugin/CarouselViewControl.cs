// Stand-in for the CarouselView.FormsPlugin package: CarouselViewControl shows one slide at a time, the view its ItemTemplate makes for the item at Position.
using System.Collections;
using System.Linq;
using Xamarin.Forms;

namespace CarouselView.FormsPlugin.Abstractions
{
	public enum CarouselViewOrientation
	{
		Horizontal
	}

	public class CarouselViewControl : ContentView
	{
		IEnumerable _itemsSource;
		DataTemplate _itemTemplate;
		int _position;

		public IEnumerable ItemsSource
		{
			get { return _itemsSource; }
			set { _itemsSource = value; ShowSlide(); }
		}

		public DataTemplate ItemTemplate
		{
			get { return _itemTemplate; }
			set { _itemTemplate = value; ShowSlide(); }
		}

		public int Position
		{
			get { return _position; }
			set { _position = value; ShowSlide(); }
		}

		public int InterPageSpacing { get; set; }
		public CarouselViewOrientation Orientation { get; set; }
		/// <summary>
		/// These flags are only stored here; the real control draws page indicators and arrows when
		/// they are set.
		/// </summary>
		public bool ShowIndicators { get; set; }
		public bool ShowArrows { get; set; }

		public void Dispose()
		{
			Content = null;
		}

		void ShowSlide()
		{
			var item = _itemsSource?.Cast<object>().ElementAtOrDefault(_position);
			if (item == null || _itemTemplate == null)
			{
				Content = null;
				return;
			}
			var template = _itemTemplate is DataTemplateSelector selector ? selector.SelectTemplate(item, this) : _itemTemplate;
			var view = (View)template.CreateContent();
			view.BindingContext = item;
			Content = view;
		}
	}
}

// The stand-in phone: its screen. MainPage (down to the current page), the popups above it and the
// open dialogs on top are written as text, one element a line; the elements of the top layer that
// take input are numbered for `tap`, `type` and `pick`.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace Phone
{
	public static partial class Phone
	{
		class Line
		{
			public int Depth, N, Layer;
			public Rectangle Rect;
			public string Kind, Text, Match;
			public bool Enabled = true, Input;
			public Action Tap;
			public Action<string> Type, Pick;
			public bool Numbered => Input && (Tap != null || Type != null || Pick != null);
		}

		static readonly ConditionalWeakTable<VisualElement, object> hooked = new ConditionalWeakTable<VisualElement, object>();
		static readonly MethodInfo getGroup = typeof(TemplatedItemsList<ItemsView<Cell>, Cell>)
			.GetMethod("GetGroup", BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { typeof(int) }, null);
		static VisualElement focused;

		static Rectangle ScreenRect => new Rectangle(0, 0, Device.Info.ScaledScreenSize.Width, Device.Info.ScaledScreenSize.Height);

		// What a renderer would do: every element is platform-enabled (so it measures and lays out),
		// list rows are created, focus requests are answered, the pages fill the screen.
		static void Prepare()
		{
			foreach (var page in new[] { Application.Current?.MainPage }.Concat(Overlays.ToList()).Where(p => p != null))
			{
				Enable(page);
				if (page.Bounds != ScreenRect)
					page.Layout(ScreenRect);
			}
		}

		static void Enable(Element element)
		{
			if (element is VisualElement v)
			{
				((IVisualElementController)v).IsPlatformEnabled = true;
				if (!hooked.TryGetValue(v, out _))
				{
					hooked.Add(v, null);
					((IVisualElementController)v).FocusChangeRequested += (s, e) =>
					{
						if (e.Focus)
							SetFocus(v);
						else if (focused == v)
							SetFocus(null);
						// Every focus request is granted, since no native control is there to
						// refuse it.
						e.Result = true;
					};
				}
			}
			var list = element as ListView;
			var cells = list == null ? new List<Cell>() : Rows(list).Select(r => r.cell).ToList();
			foreach (var child in ((IElementController)element).LogicalChildren.Concat(cells).Distinct().ToList())
				Enable(child);
			// A list's header, footer and rows are laid out as its renderer would: full width, their
			// own height.
			if (list != null)
			{
				double width = list.Width > 0 ? list.Width : ScreenRect.Width;
				var views = new[] { list.HeaderElement, list.FooterElement }.Concat(cells.OfType<ViewCell>().Select(c => c.View));
				// Rows take the height they measure, so RowHeight and HasUnevenRows are not
				// applied as a renderer would apply them.
				foreach (var view in views.OfType<View>().Where(view => view.Width != width || view.Height <= 0))
					view.Layout(new Rectangle(0, 0, width, view.Measure(width, double.PositiveInfinity, MeasureFlags.IncludeMargins).Request.Height));
			}
		}

		static void SetFocus(VisualElement v)
		{
			if (focused == v)
				return;
			var old = focused;
			focused = v;
			if (old != null)
				((IElementController)old).SetValueFromRenderer(VisualElement.IsFocusedPropertyKey, false);
			if (v != null)
				((IElementController)v).SetValueFromRenderer(VisualElement.IsFocusedPropertyKey, true);
		}

		// The rows of a list: group headers (tap == null) and item cells with their tap.
		static IEnumerable<(Cell cell, Action tap)> Rows(ListView list)
		{
			var items = list.TemplatedItems;
			if (!list.IsGroupingEnabled)
			{
				for (int i = 0; i < items.Count; i++)
				{
					int index = i;
					var cell = items[i];
					yield return (cell, () => list.NotifyRowTapped(index, cell));
				}
				yield break;
			}
			for (int g = 0; g < items.Count; g++)
			{
				yield return (items[g], null);
				var group = (TemplatedItemsList<ItemsView<Cell>, Cell>)getGroup.Invoke(items, new object[] { g });
				for (int i = 0; i < group.Count; i++)
				{
					int groupIndex = g, index = i;
					var cell = group[i];
					yield return (cell, () => list.NotifyRowTapped(groupIndex, index, cell));
				}
			}
		}

		class Drawer
		{
			public readonly List<Line> Lines = new List<Line>();
			public bool Input;
			int layer;
			readonly double width = Device.Info.ScaledScreenSize.Width;

			public Line Add(int depth, string kind, string text, Action tap = null, bool enabled = true, bool input = true, Rectangle rect = default(Rectangle))
			{
				var line = new Line { Depth = depth, Kind = kind, Text = text, Match = text, Tap = tap, Enabled = enabled, Input = Input && input, Layer = layer, Rect = rect };
				Lines.Add(line);
				return line;
			}

			public void Page(Page page, string what)
			{
				switch (page)
				{
					case null: return;
					case NavigationPage n: Page(n.CurrentPage, what); return;
					case FlyoutPage f:
						Page(f.Detail, what);
						if (f.IsPresented)
							Page(f.Flyout, what);
						return;
					case IPageContainer<Page> c: Page(c.CurrentPage, what); return;
				}
				layer++;
				Add(0, "==", what + page.GetType().Name + (string.IsNullOrEmpty(page.Title) ? "" : ": " + page.Title));
				var content = page is ContentPage cp ? new[] { cp.Content } : ((IElementController)page).LogicalChildren.OfType<View>();
				foreach (var view in content)
					View(view, 0, 0, 0, true, page.IsEnabled, !page.InputTransparent);
			}

			public void Dialog(Dialog dialog)
			{
				layer++;
				Add(0, "==", "dialog");
				if (!string.IsNullOrEmpty(dialog.Title))
					Add(0, "Label", OneLine(dialog.Title));
				if (!string.IsNullOrEmpty(dialog.Message))
					Add(0, "Label", OneLine(dialog.Message));
				if (dialog.WithText)
					Add(0, "Entry", EntryText(dialog.Placeholder, dialog.Text, false)).Type = text => dialog.Text = text;
				foreach (var button in dialog.Buttons)
					Add(0, "Button", button, () => CloseDialog(dialog, button));
			}

			// x: where the parent starts on the screen; views wholly left or right of the screen (a
			// menu slid away) are not shown, except inside scroll views, whose content scrolls.
			void View(View v, int depth, double x, double y, bool clip, bool enabled, bool input)
			{
				if (v == null || !v.IsVisible)
					return;
				x += v.X + v.TranslationX;
				y += v.Y + v.TranslationY;
				if (clip && v.Width > 0 && (x >= width || x + v.Width <= 0))
					return;
				var rect = new Rectangle(x, y, v.Width, v.Height);
				enabled &= v.IsEnabled;
				input &= !v.InputTransparent;
				Action tap = null;
				var taps = v.GestureRecognizers.OfType<TapGestureRecognizer>().ToList();
				if (taps.Count > 0)
					tap = () => taps.ForEach(t => t.SendTapped(v));
				if (v is ITappable tappable)
					tap = tappable.Tap;
				switch (v)
				{
					case Label l:
						var text = OneLine(l.FormattedText?.ToString() ?? l.Text);
						if (!string.IsNullOrEmpty(text) || tap != null)
							Add(depth, "Label", text, tap, enabled, input, rect);
						return;
					case Button b:
						// Only Clicked is sent: Pressed and Released, which a real button raises
						// around a touch, never fire here.
						Add(depth, "Button", string.IsNullOrEmpty(b.Text) ? ImageName(b.ImageSource) : OneLine(b.Text), b.SendClicked, enabled, input, rect);
						return;
					case Entry e:
						Typed(Add(depth, "Entry", EntryText(e.Placeholder, e.Text, e.IsPassword), tap ?? (() => SetFocus(e)), enabled, input), e, e.SendCompleted, false);
						return;
					case Editor e:
						Typed(Add(depth, "Editor", EntryText(e.Placeholder, e.Text, false), tap ?? (() => SetFocus(e)), enabled, input), e, e.SendCompleted, true);
						return;
					case Picker p:
						var picker = Add(depth, "Picker", PickerText(p), tap ?? (() => Print("pick from: " + string.Join(", ", p.Items))), enabled, input);
						picker.Pick = item => PickItem(p, item);
						return;
					case Switch s:
						Add(depth, "Switch", s.IsToggled ? "on" : "off", tap ?? (() => s.IsToggled = !s.IsToggled), enabled, input);
						return;
					case ListView list:
						List(list, depth, x, y, enabled, input);
						return;
					case ProgressBar bar:
						Add(depth, "ProgressBar", Math.Round(bar.Progress * 100) + "%", tap, enabled, input, rect);
						return;
				}
				var image = ImageName(v.GetType().GetProperty("Source")?.GetValue(v) as ImageSource);
				if (image != null)
				{
					Add(depth, "Image", image, tap, enabled, input, rect);
					return;
				}
				Line line = null;
				int first = Lines.Count;
				if (tap != null)
					line = Add(depth++, v.GetType().Name, null, tap, enabled, input, rect);
				foreach (var child in ((IElementController)v).LogicalChildren.OfType<View>().ToList())
					View(child, depth, x, y, clip && !(v is ScrollView), enabled, input);
				if (line != null)
					line.Match = string.Join(" ", Lines.Skip(first + 1).Select(c => c.Text).Where(t => !string.IsNullOrEmpty(t)));
			}

			// Rows are stacked below the header from the list's top (x, y).
			void List(ListView list, int depth, double x, double y, bool enabled, bool input)
			{
				View(list.HeaderElement as View, depth, x, y, false, enabled, input);
				y += (list.HeaderElement as View)?.Height ?? 0;
				foreach (var (cell, tap) in Rows(list).ToList())
				{
					bool on = enabled && cell.IsEnabled;
					int first = Lines.Count;
					Line line;
					if (cell is TextCell t)
						line = Add(depth, tap == null ? "Group" : "Row", string.Join(" / ", new[] { t.Text, t.Detail }.Where(s => !string.IsNullOrEmpty(s))), tap, on, input);
					else
						line = Add(depth, tap == null ? "Group" : "Row", null, tap, on, input);
					if (cell is ViewCell vc)
					{
						View(vc.View, depth + 1, x, y, false, on, input);
						y += vc.View?.Height ?? 0;
					}
					if (line.Text == null)
						line.Match = string.Join(" ", Lines.Skip(first + 1).Select(c => c.Text).Where(s => !string.IsNullOrEmpty(s)));
				}
				View(list.FooterElement as View, depth, x, y, false, enabled, input);
			}

			static void Typed(Line line, InputView view, Action completed, bool unfocus)
			{
				// The whole text is set at once, so TextChanged fires once rather than per
				// keystroke, and Completed follows straight away. An Editor is then unfocused.
				line.Type = text =>
				{
					SetFocus(view);
					view.Text = text;
					completed();
					if (unfocus)
						view.Unfocus();
				};
			}
		}

		static void PickItem(Picker picker, string item)
		{
			var items = picker.Items.ToList();
			int index = items.FindIndex(i => string.Equals(i, item, StringComparison.OrdinalIgnoreCase));
			if (index < 0)
				index = items.FindIndex(i => i != null && i.IndexOf(item, StringComparison.OrdinalIgnoreCase) >= 0);
			if (index < 0)
			{
				Print("pick: no item '" + item + "' (" + string.Join(", ", items) + ")");
				return;
			}
			SetFocus(picker);
			picker.SelectedIndex = index;
			picker.Unfocus();
		}

		static string OneLine(string text) => text?.Replace("\r", "").Replace("\n", " / ");

		static string EntryText(string placeholder, string text, bool password)
		{
			var shown = password && !string.IsNullOrEmpty(text) ? new string('*', text.Length) : OneLine(text);
			var hint = string.IsNullOrEmpty(placeholder) ? "" : "(" + placeholder + ")";
			return string.IsNullOrEmpty(shown) ? hint : (hint + " " + shown).Trim();
		}

		static string PickerText(Picker p)
		{
			var items = p.Items.Take(8).ToList();
			var more = p.Items.Count > items.Count ? ", ... +" + (p.Items.Count - items.Count) : "";
			var selected = p.SelectedIndex >= 0 && p.SelectedIndex < p.Items.Count ? p.Items[p.SelectedIndex] + " " : "";
			return (string.IsNullOrEmpty(p.Title) ? "" : "(" + p.Title + ") ") + selected + "[" + string.Join(", ", items) + more + "]";
		}

		static string ImageName(ImageSource source)
		{
			switch (source)
			{
				case FileImageSource f: return f.File == null ? null : System.IO.Path.GetFileName(f.File);
				case UriImageSource u: return u.Uri?.ToString();
				case null: return null;
				default: return source.GetType().Name;
			}
		}

		// Draws the whole screen; only the top layer (the last dialog, else the last popup, else
		// MainPage) is numbered.
		static List<Line> Draw()
		{
			Prepare();
			var d = new Drawer();
			var pages = Overlays.ToList();
			var open = DialogsOpen();
			d.Input = pages.Count == 0 && open.Count == 0;
			if (Application.Current?.MainPage == null)
				d.Add(0, "==", "(no page)");
			d.Page(Application.Current?.MainPage, "");
			for (int i = 0; i < pages.Count; i++)
			{
				d.Input = i == pages.Count - 1 && open.Count == 0;
				d.Page(pages[i], "popup ");
			}
			for (int i = 0; i < open.Count; i++)
			{
				d.Input = i == open.Count - 1;
				d.Dialog(open[i]);
			}
			var lines = Uncover(d.Lines);
			int n = 0;
			foreach (var line in lines.Where(l => l.Numbered))
				line.N = ++n;
			return lines;
		}

		// The app often lays a transparent Button without text over a Label or an Image: such a
		// button shows what lies under it (that line's place and text) instead.
		static List<Line> Uncover(List<Line> lines)
		{
			var screen = ScreenRect;
			var result = lines.ToList();
			foreach (var button in lines.Where(l => l.Tap != null && string.IsNullOrEmpty(l.Match) && l.Rect.Width > 0 && l.Rect.Height > 0
				&& l.Rect.Width * l.Rect.Height < screen.Width * screen.Height / 2))
			{
				var under = result.Where(l => l != button && l.Layer == button.Layer && l.Tap == null && l.Type == null && l.Pick == null
					&& (l.Kind == "Label" || l.Kind == "Image") && !string.IsNullOrEmpty(l.Text) && l.Rect.Width > 0
					&& button.Rect.Contains(l.Rect.Center)).ToList();
				if (under.Count == 0)
					continue;
				button.Text = button.Match = string.Join(" ", under.Select(l => l.Text));
				button.Depth = under[0].Depth;
				result.Remove(button);
				result[result.IndexOf(under[0])] = button;
				result.RemoveAll(under.Contains);
			}
			return result;
		}

		static string Render(List<Line> lines) => string.Join(Environment.NewLine, lines.Select(l =>
			l.Kind == "==" ? "== " + l.Text + " ==" :
			new string(' ', 2 * l.Depth) + (l.N > 0 ? "[" + l.N + "] " : "") + l.Kind + (l.Text == null ? "" : ": " + l.Text)
			+ (l.N > 0 && !l.Enabled ? " (disabled)" : "")));
	}
}

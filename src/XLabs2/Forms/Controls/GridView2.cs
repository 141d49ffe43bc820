/*
 * Turns each item of a bindable source into a cell view and places the views in a grid inside the
 * scroll view. Source, template and item-size changes go through ReloadData, which rebuilds every
 * child of the nested layout from scratch. Spacing, padding and per-row changes only force a new
 * layout pass, in which the layout reads the grid's current properties. Tap recognizers exist only
 * while ItemSelected has handlers, and _tapRecognizers tracks them so the grid removes only those
 * it added. The Scrolled event is turned into OnScroll with a direction and a row index derived
 * from the item size.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using TwinTechs.Controls;
using Xamarin.Forms;

namespace XLabs2.Forms.Controls
{
    /// <summary>
    /// A scrolling grid with one cell per item of ItemsSource, built from ItemTemplate (a
    /// DataTemplate whose root is a FastGridCell). Cells are ItemWidth x ItemHeight and fill rows of MaxItemsPerRow (or as many as the
    /// width takes), or one single row when IsHorizontal. Tapping a cell raises ItemSelected with
    /// its item. A source that raises collection changes rebuilds the cells on every change.
    /// </summary>
    public class GridView2 : ScrollView
    {
        /// <summary>
        /// Holds the cell views in item order. An item whose cell has no View is skipped, and from
        /// then on a child's index no longer equals its item's index.
        /// </summary>
        private readonly GridView2Layout _layout;
        private readonly List<Cell> _cells = new List<Cell>();
        /// <summary>
        /// Lists the recognizers this grid added, so that removal leaves alone any recognizers that
        /// other code put on the same views.
        /// </summary>
        private readonly List<TapGestureRecognizer> _tapRecognizers = new List<TapGestureRecognizer>();
        private EventHandler<GridEventArgs<object>> _itemSelected;
        /// <summary>
        /// The scroll offset along the active axis at the previous Scrolled event; it starts at 0
        /// and sets the sign of the next direction.
        /// </summary>
        private double _lastScrollPosition;

        /// <summary>
        /// The change callback moves the collection-change subscription to the new source and then
        /// reloads.
        /// </summary>
        public static readonly BindableProperty ItemsSourceProperty =
            BindableProperty.Create("ItemsSource", typeof(IEnumerable), typeof(GridView2), null,
                propertyChanged: OnItemsSourceChanged);

        public IEnumerable ItemsSource
        {
            get { return (IEnumerable)GetValue(ItemsSourceProperty); }
            set { SetValue(ItemsSourceProperty, value); }
        }

        /// <summary>
        /// Any change reloads; setting the template to null clears the grid.
        /// </summary>
        public static readonly BindableProperty ItemTemplateProperty =
            BindableProperty.Create("ItemTemplate", typeof(DataTemplate), typeof(GridView2), null,
                propertyChanged: (bindable, oldvalue, newvalue) => ((GridView2)bindable).ReloadData());

        public DataTemplate ItemTemplate
        {
            get { return (DataTemplate)GetValue(ItemTemplateProperty); }
            set { SetValue(ItemTemplateProperty, value); }
        }

        /// <summary>
        /// A width change rebuilds existing cells through OnItemSizeChanged, because each cell is
        /// prepared with the size.
        /// </summary>
        public static readonly BindableProperty ItemWidthProperty =
            BindableProperty.Create("ItemWidth", typeof(double), typeof(GridView2), 100.0,
                propertyChanged: OnItemSizeChanged);

        public double ItemWidth
        {
            get { return (double)GetValue(ItemWidthProperty); }
            set { SetValue(ItemWidthProperty, value); }
        }

        public static readonly BindableProperty ItemHeightProperty =
            BindableProperty.Create("ItemHeight", typeof(double), typeof(GridView2), 100.0,
                propertyChanged: OnItemSizeChanged);

        public double ItemHeight
        {
            get { return (double)GetValue(ItemHeightProperty); }
            set { SetValue(ItemHeightProperty, value); }
        }

        /// <summary>
        /// Spacing changes only trigger a relayout; the cells are kept.
        /// </summary>
        public static readonly BindableProperty RowSpacingProperty =
            BindableProperty.Create("RowSpacing", typeof(double), typeof(GridView2), 0.0,
                propertyChanged: OnLayoutPropertyChanged);

        public double RowSpacing
        {
            get { return (double)GetValue(RowSpacingProperty); }
            set { SetValue(RowSpacingProperty, value); }
        }

        public static readonly BindableProperty ColumnSpacingProperty =
            BindableProperty.Create("ColumnSpacing", typeof(double), typeof(GridView2), 0.0,
                propertyChanged: OnLayoutPropertyChanged);

        public double ColumnSpacing
        {
            get { return (double)GetValue(ColumnSpacingProperty); }
            set { SetValue(ColumnSpacingProperty, value); }
        }

        /// <summary>
        /// 0 (the default) puts as many cells in a row as the width takes.
        /// </summary>
        public static readonly BindableProperty MaxItemsPerRowProperty =
            BindableProperty.Create("MaxItemsPerRow", typeof(int), typeof(GridView2), 0,
                propertyChanged: OnLayoutPropertyChanged);

        public int MaxItemsPerRow
        {
            get { return (int)GetValue(MaxItemsPerRowProperty); }
            set { SetValue(MaxItemsPerRowProperty, value); }
        }

        public static readonly BindableProperty ContentPaddingLeftProperty =
            BindableProperty.Create("ContentPaddingLeft", typeof(double), typeof(GridView2), 0.0,
                propertyChanged: OnLayoutPropertyChanged);

        public double ContentPaddingLeft
        {
            get { return (double)GetValue(ContentPaddingLeftProperty); }
            set { SetValue(ContentPaddingLeftProperty, value); }
        }

        public static readonly BindableProperty ContentPaddingRightProperty =
            BindableProperty.Create("ContentPaddingRight", typeof(double), typeof(GridView2), 0.0,
                propertyChanged: OnLayoutPropertyChanged);

        public double ContentPaddingRight
        {
            get { return (double)GetValue(ContentPaddingRightProperty); }
            set { SetValue(ContentPaddingRightProperty, value); }
        }

        /// <summary>
        /// This also switches the scroll orientation and puts every cell in one row.
        /// </summary>
        public static readonly BindableProperty IsHorizontalProperty =
            BindableProperty.Create("IsHorizontal", typeof(bool), typeof(GridView2), false,
                propertyChanged: OnScrollPropertyChanged);

        public bool IsHorizontal
        {
            get { return (bool)GetValue(IsHorizontalProperty); }
            set { SetValue(IsHorizontalProperty, value); }
        }

        public static readonly BindableProperty IsScrollEnabledProperty =
            BindableProperty.Create("IsScrollEnabled", typeof(bool), typeof(GridView2), true,
                propertyChanged: OnScrollPropertyChanged);

        public bool IsScrollEnabled
        {
            get { return (bool)GetValue(IsScrollEnabledProperty); }
            set { SetValue(IsScrollEnabledProperty, value); }
        }

        /// <summary>
        /// Whether the grid keeps a tapped cell highlighted. Taps raise ItemSelected either way.
        /// </summary>
        public static readonly BindableProperty SelectionEnabledProperty =
            BindableProperty.Create("SelectionEnabled", typeof(bool), typeof(GridView2), true);

        public bool SelectionEnabled
        {
            get { return (bool)GetValue(SelectionEnabledProperty); }
            set { SetValue(SelectionEnabledProperty, value); }
        }

        /// <summary>
        /// A view shown above the cells; the app only ever clears it.
        /// </summary>
        public object Header { get; set; }

        /// <summary>
        /// Raised with the item of a tapped cell. The cells take taps only while a handler is
        /// attached.
        /// </summary>
        public event EventHandler<GridEventArgs<object>> ItemSelected
        {
            add
            {
                // Only the first handler attaches recognizers to the existing cells. Later
                // handlers share them, and ReloadData attaches recognizers to new cells while any
                // handler remains.
                bool hadHandlers = _itemSelected != null;
                _itemSelected += value;
                if (!hadHandlers)
                {
                    foreach (var view in _layout.Children)
                        AddTapRecognizer(view);
                }
            }
            remove
            {
                _itemSelected -= value;
                // Once the last handler is gone the recognizers are removed, so cells stop
                // reacting to taps.
                if (_itemSelected == null)
                    RemoveTapRecognizers();
            }
        }

        /// <summary>
        /// Raised while the grid scrolls, with the direction of the move and the row at the top.
        /// </summary>
        public event EventHandler<ControlScrollEventArgs> OnScroll;

        public GridView2()
        {
            // The layout keeps this grid so that it can read sizes, spacing and padding whenever
            // it measures.
            _layout = new GridView2Layout(this);
            Content = _layout;
            Orientation = ScrollOrientation.Vertical;
            Scrolled += OnScrolled;
        }

        /// <summary>
        /// Throws away all cells and builds them again from ItemsSource and ItemTemplate.
        /// </summary>
        public void ReloadData()
        {
            // This must run before Children.Clear, because RemoveTapRecognizers finds the
            // recognizers through the current children. Otherwise the old views would keep
            // OnCellTapped subscribed.
            RemoveTapRecognizers();
            _layout.Children.Clear();
            _cells.Clear();

            // Either one missing leaves the grid empty; the old cells are already gone.
            if (ItemsSource == null || ItemTemplate == null)
                return;

            foreach (var item in ItemsSource)
            {
                var view = CreateCellView(item);
                if (view == null)
                    continue;

                _layout.Children.Add(view);
                // This matches the add accessor: new cells take taps only while someone listens.
                if (_itemSelected != null)
                    AddTapRecognizer(view);
            }
        }

        /// <summary>
        /// Scrolls so that the cell of the item at index is at the start of the visible area. An
        /// index outside the items does nothing.
        /// </summary>
        public void ScrollToItemWithIndex(int index, bool animated)
        {
            // The index is checked against the child views, not against the items of ItemsSource.
            if (index < 0 || index >= _layout.Children.Count)
                return;

            // The returned task is not awaited, so this returns before an animated scroll ends.
            ScrollToAsync(_layout.Children[index], ScrollToPosition.Start, animated);
        }

        private View CreateCellView(object item)
        {
            // The cast throws InvalidCastException when the template's root is not a FastGridCell.
            var fastGridCell = (FastGridCell)ItemTemplate.CreateContent();
            // The cell gets the item size before the item is bound to it.
            fastGridCell.PrepareCell(new Size(ItemWidth, ItemHeight));
            fastGridCell.BindingContext = item;
            _cells.Add(fastGridCell);
            var view = fastGridCell.View;

            if (view != null)
            {
                // Set directly, so the grid's own binding context does not replace the item once
                // the view is added to the grid.
                view.BindingContext = item;
            }
            return view;
        }

        private void AddTapRecognizer(View view)
        {
            var tapRecognizer = new TapGestureRecognizer();
            tapRecognizer.Tapped += OnCellTapped;
            view.GestureRecognizers.Add(tapRecognizer);
            _tapRecognizers.Add(tapRecognizer);
        }

        private void RemoveTapRecognizers()
        {
            foreach (var view in _layout.Children)
            {
                // Filtering on _tapRecognizers keeps foreign recognizers. ToList copies the
                // matches, so that removing them does not change the collection being enumerated.
                foreach (var tapRecognizer in view.GestureRecognizers.OfType<TapGestureRecognizer>().Where(_tapRecognizers.Contains).ToList())
                {
                    tapRecognizer.Tapped -= OnCellTapped;
                    view.GestureRecognizers.Remove(tapRecognizer);
                }
            }
            _tapRecognizers.Clear();
        }

        private void OnCellTapped(object sender, EventArgs e)
        {
            // Xamarin.Forms passes the tapped view as sender, and its BindingContext is the item
            // set in CreateCellView. A non-View sender yields a null item.
            var view = sender as View;
            _itemSelected?.Invoke(this, new GridEventArgs<object>(view?.BindingContext));
        }

        private void OnScrolled(object sender, ScrolledEventArgs e)
        {
            var position = IsHorizontal ? e.ScrollX : e.ScrollY;
            // Gives 1 when moving forward, -1 when moving back, and 0 for the same offset. For
            // example, moving from 200 to 250 gives 1.
            var delta = position > _lastScrollPosition ? 1 : position < _lastScrollPosition ? -1 : 0;
            _lastScrollPosition = position;

            // One row step is the item extent plus spacing along the scroll axis. For example,
            // with ItemHeight 100 and RowSpacing 10, an offset of 250 gives 250 / 110, which
            // truncates to row 2.
            var rowLength = IsHorizontal ? ItemWidth + ColumnSpacing : ItemHeight + RowSpacing;
            // A step of zero or less reports row 0 instead of dividing by it.
            var currentRow = rowLength > 0 ? (int)(position / rowLength) : 0;

            OnScroll?.Invoke(this, new ControlScrollEventArgs(delta, currentRow));
        }

        private void UpdateOrientation()
        {
            // A disabled scroll wins over IsHorizontal; when scrolling is enabled again the
            // orientation is restored from IsHorizontal.
            if (!IsScrollEnabled)
                Orientation = ScrollOrientation.Neither;
            else
                Orientation = IsHorizontal ? ScrollOrientation.Horizontal : ScrollOrientation.Vertical;
        }

        private static void OnItemsSourceChanged(BindableObject bindable, object oldvalue, object newvalue)
        {
            var grid = (GridView2)bindable;

            // Unsubscribing the old collection stops it from reloading this grid after it has been
            // replaced.
            var oldCollection = oldvalue as INotifyCollectionChanged;
            if (oldCollection != null)
                oldCollection.CollectionChanged -= grid.OnItemsSourceCollectionChanged;

            var newCollection = newvalue as INotifyCollectionChanged;
            if (newCollection != null)
                newCollection.CollectionChanged += grid.OnItemsSourceCollectionChanged;

            grid.ReloadData();
        }

        private void OnItemsSourceCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            ReloadData();
        }

        /// <summary>
        /// Cells are built for the item size, so cells that already exist are built again.
        /// </summary>
        private static void OnItemSizeChanged(BindableObject bindable, object oldvalue, object newvalue)
        {
            var grid = (GridView2)bindable;
            // With no cells there is nothing to rebuild, so only the layout is refreshed.
            if (grid._layout.Children.Count > 0)
                grid.ReloadData();
            else
                grid._layout.ForceLayout();
        }

        private static void OnLayoutPropertyChanged(BindableObject bindable, object oldvalue, object newvalue)
        {
            ((GridView2)bindable)._layout.ForceLayout();
        }

        private static void OnScrollPropertyChanged(BindableObject bindable, object oldvalue, object newvalue)
        {
            var grid = (GridView2)bindable;
            grid.UpdateOrientation();
            // The orientation also changes the column count, so the layout must run again.
            grid._layout.ForceLayout();
        }

        /// <summary>
        /// Places the cells of a GridView2 in rows, or in one row when the grid is horizontal.
        /// </summary>
        private class GridView2Layout : Layout<View>
        {
            private readonly GridView2 _grid;

            public GridView2Layout(GridView2 grid)
            {
                _grid = grid;
            }

            private int GetColumnCount(double width)
            {
                // In a horizontal grid every cell goes in one row, with at least one column even
                // when the grid is empty.
                if (_grid.IsHorizontal)
                    return Math.Max(1, Children.Count);

                if (_grid.MaxItemsPerRow > 0)
                    return _grid.MaxItemsPerRow;

                // As many cells as fit between the content paddings, at least one.
                var available = width - _grid.ContentPaddingLeft - _grid.ContentPaddingRight + _grid.ColumnSpacing;
                // An unconstrained width, or a step of zero or less, puts every cell in one row.
                if (double.IsInfinity(available) || _grid.ItemWidth + _grid.ColumnSpacing <= 0)
                    return Math.Max(1, Children.Count);

                // There is at least one column, even when the width is narrower than one cell.
                return Math.Max(1, (int)(available / (_grid.ItemWidth + _grid.ColumnSpacing)));
            }

            private Size GetContentSize(int columnCount)
            {
                var count = Children.Count;
                // An empty grid is as wide as its paddings and 0 high.
                if (count == 0)
                    return new Size(_grid.ContentPaddingLeft + _grid.ContentPaddingRight, 0);

                // If there are fewer items than columns, the width shrinks to the items present.
                var columns = Math.Min(columnCount, count);
                // This is a ceiling division. For example, 7 cells in 3 columns give 3 rows.
                var rows = (count + columnCount - 1) / columnCount;
                // For example, 3 columns of 100 with spacing 10 and paddings 10 and 10 give 10 +
                // 300 + 20 + 10 = 340.
                var width = _grid.ContentPaddingLeft + columns * _grid.ItemWidth + (columns - 1) * _grid.ColumnSpacing + _grid.ContentPaddingRight;
                // Only left and right padding exist, so the height is rows and row gaps alone.
                var height = rows * _grid.ItemHeight + (rows - 1) * _grid.RowSpacing;
                return new Size(width, height);
            }

            protected override SizeRequest OnMeasure(double widthConstraint, double heightConstraint)
            {
                // When the width is unconstrained, a positive WidthRequest sets the column count
                // used for measuring.
                var width = double.IsInfinity(widthConstraint) && _grid.WidthRequest > 0 ? _grid.WidthRequest : widthConstraint;
                var size = GetContentSize(GetColumnCount(width));
                return new SizeRequest(size);
            }

            protected override void LayoutChildren(double x, double y, double width, double height)
            {
                // The column count comes from the width actually assigned, which can differ from
                // the width used for measuring.
                var columnCount = GetColumnCount(width);
                for (int i = 0; i < Children.Count; i++)
                {
                    // Cells fill rows left to right. For example, with 3 columns index 4 lands in
                    // row 1, column 1.
                    var row = i / columnCount;
                    var column = i % columnCount;
                    // Every cell gets exactly ItemWidth by ItemHeight, offset by the left padding
                    // only.
                    var bounds = new Rectangle(
                        x + _grid.ContentPaddingLeft + column * (_grid.ItemWidth + _grid.ColumnSpacing),
                        y + row * (_grid.ItemHeight + _grid.RowSpacing),
                        _grid.ItemWidth,
                        _grid.ItemHeight);
                    LayoutChildIntoBoundingRegion(Children[i], bounds);
                }
            }
        }
    }
}

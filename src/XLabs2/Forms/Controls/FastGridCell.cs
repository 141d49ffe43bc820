using Xamarin.Forms;

namespace XLabs2.Forms.Controls
{
    /// <summary>
    /// Root of a GridView2 item template. The grid gives the cell its size and builds it once with
    /// InitializeCell; SetupCell then fills it for the bound item, again whenever the item changes.
    /// </summary>
    public abstract class FastGridCell : ViewCell
    {
        private bool _isSetUp;

        /// <summary>
        /// The item size of the grid that holds the cell.
        /// </summary>
        public Size CellSize { get; private set; }

        /// <summary>
        /// Builds the cell for the given size. The grid calls this before it binds the item.
        /// </summary>
        public void PrepareCell(Size cellSize)
        {
            CellSize = cellSize;
            InitializeCell();
        }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();

            SetupCell(_isSetUp);
            _isSetUp = true;
        }

        protected abstract void InitializeCell();

        /// <summary>
        /// isRecycled is false for the first item the cell shows and true for every later one.
        /// </summary>
        protected abstract void SetupCell(bool isRecycled);
    }
}

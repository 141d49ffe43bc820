// Stand-in for the TwinTechs.Controls package: FastCell, a ViewCell that builds its view once and fills it for each item bound to it; and the scroll event data of the app's grids.
using System;
using Xamarin.Forms;

namespace TwinTechs.Controls
{
	public abstract class FastCell : ViewCell
	{
		bool _initialized;

		protected abstract void InitializeCell();

		protected abstract void SetupCell(bool isRecycled);

		protected override void OnBindingContextChanged()
		{
			base.OnBindingContextChanged();
			if (BindingContext == null)
				return;
			var isRecycled = _initialized;
			if (!_initialized)
			{
				InitializeCell();
				_initialized = true;
			}
			SetupCell(isRecycled);
		}
	}

	public class ControlScrollEventArgs : EventArgs
	{
		public ControlScrollEventArgs(int delta, int currentRow)
		{
			Delta = delta;
			CurrentRow = currentRow;
		}

		public int Delta { get; }
		public int CurrentRow { get; }
	}
}

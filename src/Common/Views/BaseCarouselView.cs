using System;
using Xamarin.Forms;

namespace fenravio.Common.Views
{
    /// <summary>
    /// Base of the pages shown in a carousel. Subclasses release their images in Dispose.
    /// </summary>
    public class BaseCarouselView : AbsoluteLayout, IDisposable
    {
        public virtual void Dispose()
        {
        }
    }
}

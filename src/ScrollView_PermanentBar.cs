/*
 * ScrollView subclass that passes its measuring straight to the base class unchanged.
 */
using Xamarin.Forms;

namespace fenravio
{
    public class ScrollView_PermanentBar : ScrollView
    {
        protected override SizeRequest OnMeasure(double widthConstraint, double heightConstraint)
        {
            return base.OnMeasure(widthConstraint, heightConstraint);
        }
    }
}

/*
 * ScrollView subclass with an empty constructor, adding no behaviour.
 */
using Xamarin.Forms;

namespace fenravio
{
	public class SubCategoryScrollView : ScrollView
    {
        public SubCategoryScrollView()
		{
        }
    }
}

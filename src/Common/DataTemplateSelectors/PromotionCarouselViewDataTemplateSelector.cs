using fenravio.Common.Objects;
using Xamarin.Forms;

namespace fenravio.Common.DataTemplateSelectors
{
    /// <summary>
    /// Chooses the page of the categories carousel: a promotion banner for a Promotion, the
    /// no-promotion placeholder for anything else.
    /// </summary>
    public class PromotionCarouselViewDataTemplateSelector : DataTemplateSelector
    {
        public DataTemplate CategoryPromotionViewTemplate { get; set; }

        public DataTemplate CategoryNoPromotionViewTemplate { get; set; }

        protected override DataTemplate OnSelectTemplate(object item, BindableObject container)
        {
            return item is Promotion ? CategoryPromotionViewTemplate : CategoryNoPromotionViewTemplate;
        }
    }
}

/*
 * Returns FormItemTemplate for every item whatever its value or container, so all items share one
 * layout, or null if it is unset.
 */
using Microsoft.Maui.Controls;

namespace EvnoNex.Resources.Templates
{
    public class FormCarouselItemTemplate : DataTemplateSelector
    {
        public DataTemplate? FormItemTemplate { get; set; }

        protected override DataTemplate? OnSelectTemplate(object item, BindableObject container)
        {
            return FormItemTemplate;
        }
    }
}

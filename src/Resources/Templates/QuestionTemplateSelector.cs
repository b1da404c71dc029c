/*
 * Chooses ImageTemplate or StringTemplate for QuestionModel items by comparing the question's Type
 * text with the string form of QuestionType.Image.
 */
using Microsoft.Maui.Controls;
using EvnoNex.Models;
using EvnoNex.Resources.Enums;

namespace EvnoNex.Resources.Templates
{
    public class QuestionTemplateSelector : DataTemplateSelector
    {
        public required DataTemplate StringTemplate { get; set; }
        public required DataTemplate ImageTemplate { get; set; }

        protected override DataTemplate OnSelectTemplate(object item, BindableObject container)
        {
            // The == comparison is ordinal and case-sensitive, so any other Type value, including
            // null, falls through to StringTemplate.
            if (item is QuestionModel question && question.Type == QuestionType.Image.ToStringValue())
            {
                return ImageTemplate;
            }
            else if (item is QuestionModel)
            {
                return StringTemplate;
            }

            return base.SelectTemplate(item, container);
        }
    }
}

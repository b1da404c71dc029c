/*
 * Builds in code the visual tree for one question item in the edit form: a bordered grid showing
 * the question's description, an edit button, a formatted result label and a "no result" label.
 * Styles and converters are looked up by key, first in the page's resources and then in the
 * application's. The edit button's enabled and visible states follow CanEditForm on the nearest
 * EditFormViewModel binding context, and its clicks go to the page's EditBtnClicked handler.
 */
using EvnoNex.Models;
using EvnoNex.Resources.Localization;
using EvnoNex.ViewModels;

namespace EvnoNex.Views;

public partial class EditFormPage : ContentPage
{
    private sealed class StringTemplateLoader
    {
        /// <summary>
        /// Owning page, used for resource lookup and for the edit button's click handler;
        /// LoadDataTemplate dereferences it when wiring the click, so it must be set before that
        /// call.
        /// </summary>
        internal EditFormPage? root;

        internal object LoadDataTemplate()
        {
            var border = new Border
            {
                Margin = new Thickness(0),
                Style = FindResource("BorderSummary") as Style
            };

            // Row 0 (Auto) holds the title and the button; rows 1 and 2 hold the result labels;
            // column 1 (Auto) is sized to the 50-wide button.
            var grid = new Grid
            {
                Margin = new Thickness(0, 5, 0, 5),
                RowDefinitions =
                {
                    new RowDefinition(GridLength.Auto),
                    new RowDefinition(GridLength.Star),
                    new RowDefinition(GridLength.Star)
                },
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto)
                }
            };

            var titleLabel = new Label
            {
                VerticalOptions = LayoutOptions.Center,
                Style = FindResource("EditQuestionFormTitle") as Style,
                LineBreakMode = LineBreakMode.WordWrap
            };
            titleLabel.SetBinding(Label.TextProperty, nameof(QuestionModel.Description));
            grid.Add(titleLabel, 0, 0);

            var editButton = new Button
            {
                Style = FindResource("EditBtn") as Style,
                HeightRequest = 50,
                WidthRequest = 50
            };
            // The item's own binding context is the question, so a relative source walks up to the
            // ancestor whose BindingContext is an EditFormViewModel.
            editButton.SetBinding(VisualElement.IsEnabledProperty, new Binding(
                nameof(EditFormViewModel.CanEditForm),
                source: new RelativeBindingSource(RelativeBindingSourceMode.FindAncestorBindingContext, typeof(EditFormViewModel))));
            editButton.SetBinding(VisualElement.IsVisibleProperty, new Binding(
                nameof(EditFormViewModel.CanEditForm),
                source: new RelativeBindingSource(RelativeBindingSourceMode.FindAncestorBindingContext, typeof(EditFormViewModel))));
            editButton.Clicked += root.EditBtnClicked;
            grid.Add(editButton, 1, 0);

            var resultLabel = new Label
            {
                Style = FindResource("BodyLabelStyle") as Style,
                LineBreakMode = LineBreakMode.WordWrap,
                Margin = new Thickness(0, 10, 0, 0)
            };
            // Path "." binds the whole question object, so the converter receives the full item
            // rather than a single property.
            resultLabel.SetBinding(Label.TextProperty, new Binding(
                ".",
                converter: FindResource("QuestionToStringConverter") as IValueConverter));
            resultLabel.SetBinding(VisualElement.IsVisibleProperty, new Binding(
                ".",
                converter: FindResource("QuestionHasResultConverter") as IValueConverter));
            Grid.SetColumnSpan(resultLabel, 2);
            grid.Add(resultLabel, 0, 1);

            var noResultLabel = new Label
            {
                Text = AppResources.NoResult,
                Style = FindResource("BodyLabelStyle") as Style,
                FontAttributes = FontAttributes.Italic,
                Margin = new Thickness(0, 10, 0, 0)
            };
            // Same converter as the result label's visibility, with "invert" passed as its
            // parameter.
            noResultLabel.SetBinding(VisualElement.IsVisibleProperty, new Binding(
                ".",
                converter: FindResource("QuestionHasResultConverter") as IValueConverter,
                converterParameter: "invert"));
            Grid.SetColumnSpan(noResultLabel, 2);
            grid.Add(noResultLabel, 0, 2);

            border.Content = grid;
            return border;
        }

        private object FindResource(string key)
        {
            // Page resources are searched first; null is returned when neither dictionary has the
            // key, and the "as" casts then yield null.
            if (root != null && root.Resources.TryGetValue(key, out var value))
                return value;
            if (Application.Current != null && Application.Current.Resources.TryGetValue(key, out value))
                return value;
            return null;
        }
    }
}

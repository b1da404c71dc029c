/*
 * Builds a read-only list of cards that summarise the nested questions of a collection question,
 * inside the view's QuestionsListContainer. The constructor binds the page to the survey view
 * model and then fills the list once from the question it is given. Each card shows the nested
 * question's description, a localized name for its type from FormatQuestionType, and a required or
 * optional badge.
 */
namespace EvnoNex.Views.Questions;

using System;
using EvnoNex.Models;
using EvnoNex.Resources.Enums;
using EvnoNex.Resources.Localization;
using EvnoNex.ViewModels;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

public partial class CollectionIntroductionQuestion
{
    public CollectionIntroductionQuestion(SurveyViewModel viewModel,
                                          QuestionModel   question)
    {
        // Must run first: it creates the XAML-named elements, so QuestionsListContainer is not
        // available to LoadQuestionsList until this call has run.
        this.InitializeComponent();
        this.BindingContext = viewModel;
        // The question itself is not kept; the list reflects its nested questions only as they are
        // at construction.
        this.LoadQuestionsList(question);
    }

    private void LoadQuestionsList(QuestionModel collectionQuestion)
    {
        var nestedQuestions = collectionQuestion.GetNestedQuestions();
        // A null or empty list returns before Clear, so whatever the container already holds stays
        // as it is.
        if (nestedQuestions == null || nestedQuestions.Count == 0)
        {
            return;
        }

        // Clearing first means a repeated call replaces the cards instead of appending a second
        // copy of them.
        this.QuestionsListContainer.Children.Clear();

        foreach (var nestedQuestion in nestedQuestions)
        {
            // The colour lookups here and below cast resource entries straight to Color, so each
            // key must exist in the application resources and hold a Color.
            var questionFrame = new Border
                                {
                                    Padding   = new(10),
                                    Margin    = new(0, 5),
                                    StrokeThickness = 1,
                                    BackgroundColor = Colors.Transparent,
                                    Stroke    = (Color)Application.Current.Resources["Gray200"],
                                    StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle
                                                  {
                                                      CornerRadius = new(5)
                                                  }
                                };

            // The grid has two rows and two columns: the star column takes the remaining width and
            // the auto column is only as wide as the badge, so the badge sits against the right
            // edge.
            var contentGrid = new Grid
                              {
                                  RowDefinitions = new RowDefinitionCollection
                                                   {
                                                       new() { Height = GridLength.Auto },
                                                       new() { Height = GridLength.Auto }
                                                   },
                                  ColumnDefinitions = new ColumnDefinitionCollection
                                                       {
                                                           new() { Width = GridLength.Star },
                                                           new() { Width = GridLength.Auto }
                                                       }
                              };

            var descriptionLabel = new Label
                                   {
                                       Text       = nestedQuestion.Description,
                                       FontSize   = 14,
                                       FontAttributes = FontAttributes.Bold,
                                       TextColor = (Color)Application.Current.Resources["Gray900"]
                                   };
            Grid.SetRow(descriptionLabel, 0);
            Grid.SetColumn(descriptionLabel, 0);
            // Spanning both columns gives the description the full card width on the first row.
            Grid.SetColumnSpan(descriptionLabel, 2);

            var typeLabel = new Label
                            {
                                Text     = "Type: " + this.FormatQuestionType(nestedQuestion.Type),
                                FontSize = 12,
                                TextColor = (Color)Application.Current.Resources["Gray600"],
                                Margin   = new(0, 5, 0, 0)
                            };
            Grid.SetRow(typeLabel, 1);
            Grid.SetColumn(typeLabel, 0);

            // The badge shares the second row with the type label, in the right column; both its
            // text and its colour depend on the Required flag.
            var requiredLabel = new Label
                                {
                                    Text     = nestedQuestion.Required ? AppResources.Required : AppResources.Optional,
                                    FontSize = 11,
                                    TextColor = nestedQuestion.Required
                                                    ? (Color)Application.Current.Resources["Green_VALVOBEX"]
                                                    : (Color)Application.Current.Resources["Gray500"],
                                    HorizontalOptions = LayoutOptions.End,
                                    VerticalOptions   = LayoutOptions.Center
                                };
            Grid.SetRow(requiredLabel, 1);
            Grid.SetColumn(requiredLabel, 1);

            contentGrid.Children.Add(descriptionLabel);
            contentGrid.Children.Add(typeLabel);
            contentGrid.Children.Add(requiredLabel);

            questionFrame.Content = contentGrid;
            // Cards are added in the order GetNestedQuestions returns them, so that order is also
            // the on-screen top-to-bottom order.
            this.QuestionsListContainer.Children.Add(questionFrame);
        }
    }

    /// <summary>
    /// Null or empty input returns "Unknown" without parsing; other input is parsed by
    /// QuestionTypeExtensions.FromStringValue and mapped to a localized name.
    /// </summary>
    private string FormatQuestionType(string type)
    {
        if (string.IsNullOrEmpty(type))
        {
            return "Unknown";
        }

        var questionType = QuestionTypeExtensions.FromStringValue(type);

        // For example, a string that parses to QuestionType.Date yields AppResources.Date, and
        // Invalid yields "Unknown". Any enum value missing from this switch throws
        // ArgumentOutOfRangeException, which escapes through LoadQuestionsList and the
        // constructor.
        return questionType switch
        {
            QuestionType.SelectOne         => AppResources.SelectOne,
            QuestionType.SelectMultiple    => AppResources.SelectMultiple,
            QuestionType.Text              => AppResources.Text,
            QuestionType.Decimal           => AppResources.Decimal,
            QuestionType.Integer           => AppResources.Integer,
            QuestionType.Date              => AppResources.Date,
            QuestionType.Rank              => AppResources.Rank,
            QuestionType.Image             => AppResources.Image,
            QuestionType.Barcode           => AppResources.Barcode,
            QuestionType.Location          => AppResources.Location,
            QuestionType.Slider            => AppResources.Slider,
            QuestionType.Enumeration       => AppResources.Enumeration,
            QuestionType.CommercialStem    => AppResources.CommercialStem,
            QuestionType.Invalid           => "Unknown",
            _                              => throw new ArgumentOutOfRangeException(nameof(questionType), questionType, null)
        };
    }

    public void ChangeResult(object result)
    {
    }

    private void OnResultChanged(object sender, EventArgs e)
    {
    }
}

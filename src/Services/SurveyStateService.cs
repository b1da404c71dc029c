/*
 * Holds mutable survey UI flags and derives the navigation buttons' text and colour from the
 * question's position.
 */
using EvnoNex.Models;
using EvnoNex.Resources.Localization;
using EvnoNex.Services.Interfaces;
using Microsoft.Maui.Graphics;

namespace EvnoNex.Services
{
    public class SurveyStateService : ISurveyStateService
    {
        public bool IsLoading { get; set; }

        public bool IsFinalizing { get; set; }

        public bool IsAnswerInvalid { get; set; }

        /// <summary>
        /// Starts as required until the first update.
        /// </summary>
        public bool IsCurrentQuestionRequired { get; set; } = true;

        public string GetNextButtonText(bool isLastQuestion)
        {
            return isLastQuestion ? AppResources.Finish : AppResources.Next;
        }

        public string GetBackButtonText(bool isFirstQuestion)
        {
            // On the first question the back button gets empty text.
            return isFirstQuestion ? "" : AppResources.Back;
        }

        public Color GetNextButtonColor(bool isLastQuestion)
        {
            // Reads the colour from the app's resources when an Application exists, and falls back
            // to blue when none does.
            return Application.Current != null
                ? (Color)Application.Current.Resources["Green_VALVOBEX"]
                : Colors.Blue;
        }

        public void UpdateCurrentQuestionRequiredState(QuestionModel? question)
        {
            // A null question counts as not required.
            IsCurrentQuestionRequired = question?.Required == true;
        }
    }
}

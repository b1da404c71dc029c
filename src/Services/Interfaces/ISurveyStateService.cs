using EvnoNex.Models;
using Microsoft.Maui.Graphics;

namespace EvnoNex.Services.Interfaces
{
    /// <summary>Holds the UI state of the survey page (loading, validation, button texts and colours).</summary>
    public interface ISurveyStateService
    {
        bool IsLoading { get; set; }
        bool IsFinalizing { get; set; }
        bool IsAnswerInvalid { get; set; }
        bool IsCurrentQuestionRequired { get; set; }
        string GetNextButtonText(bool isLastQuestion);
        string GetBackButtonText(bool isFirstQuestion);
        Color GetNextButtonColor(bool isLastQuestion);
        void UpdateCurrentQuestionRequiredState(QuestionModel? question);
    }
}

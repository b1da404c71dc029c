/*
 * Holds a form and an index into its questions; SurveyViewModel calls Initialize again whenever it
 * jumps or the question list changes.
 */
using EvnoNex.Models;

namespace EvnoNex.Services.Interfaces
{
    /// <summary>Tracks the current question of a form and moves between questions.</summary>
    public interface IFormNavigationService
    {
        int CurrentQuestionIndex { get; }
        Form? CurrentForm { get; }
        void Initialize(Form form, int startIndex = 0);
        QuestionModel? GetCurrentQuestion();
        bool CanNavigateNext();
        bool CanNavigatePrevious();
        /// <summary>
        /// False at the end of the form; SurveyViewModel then finishes the survey.
        /// </summary>
        bool NavigateNext();
        bool NavigatePrevious();
        void FindCurrentQuestionIndex();
        bool IsLastQuestion();
        bool IsFirstQuestion();
    }
}

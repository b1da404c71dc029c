/*
 * Keeps one form and a current question index. Initialize stores both, the Can/Navigate methods
 * move the index one step within the question list, and GetCurrentQuestion reads the question at
 * that index. FindCurrentQuestionIndex resets the index to the last answered question. Before
 * Initialize, navigation returns false and GetCurrentQuestion returns null.
 */
using EvnoNex.Models;
using EvnoNex.Services.Interfaces;

namespace EvnoNex.Services
{
    public class FormNavigationService : IFormNavigationService
    {
        private Form? _currentForm;
        private int _currentQuestionIndex;

        public int CurrentQuestionIndex => _currentQuestionIndex;
        public Form? CurrentForm => _currentForm;

        public void Initialize(Form form, int startIndex = 0)
        {
            _currentForm = form ?? throw new ArgumentNullException(nameof(form));
            // Clamps the start index into 0..Count-1. With 5 questions, 9 becomes 4 and -3 becomes
            // 0. With an empty list, Min gives -1 and Max lifts it to 0, so GetCurrentQuestion
            // then returns null.
            _currentQuestionIndex = Math.Max(0, Math.Min(startIndex, _currentForm.Questions.Count - 1));
        }

        public QuestionModel? GetCurrentQuestion()
        {
            if (_currentForm == null || _currentQuestionIndex < 0 || _currentQuestionIndex >= _currentForm.Questions.Count)
                return null;

            return _currentForm.Questions[_currentQuestionIndex];
        }

        public bool CanNavigateNext()
        {
            return _currentForm != null && _currentQuestionIndex < _currentForm.Questions.Count - 1;
        }

        public bool CanNavigatePrevious()
        {
            return _currentForm != null && _currentQuestionIndex > 0;
        }

        public bool NavigateNext()
        {
            if (!CanNavigateNext())
                return false;

            _currentQuestionIndex++;
            return true;
        }

        public bool NavigatePrevious()
        {
            if (!CanNavigatePrevious())
                return false;

            _currentQuestionIndex--;
            return true;
        }

        public void FindCurrentQuestionIndex()
        {
            if (_currentForm == null)
                return;

            // Scans from the end and stops at the first question whose Result is set. Index 0 is
            // not checked because 0 is already the fallback.
            _currentQuestionIndex = 0;

            // Trouve la dernière question avec une réponse
            for (int i = _currentForm.Questions.Count - 1; i > 0; i--)
            {
                if (_currentForm.Questions[i].Result != null)
                {
                    _currentQuestionIndex = i;
                    break;
                }
            }
        }

        public bool IsLastQuestion()
        {
            // Also true for an empty form, since index 0 is not below Count - 1 = -1.
            return _currentForm != null && _currentQuestionIndex >= _currentForm.Questions.Count - 1;
        }

        public bool IsFirstQuestion()
        {
            // Does not consult the form, so it also returns true before Initialize.
            return _currentQuestionIndex <= 0;
        }
    }
}

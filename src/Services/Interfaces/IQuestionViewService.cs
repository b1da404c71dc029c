using EvnoNex.Models;
using Microsoft.Maui.Controls;

namespace EvnoNex.Services.Interfaces
{
    /// <summary>Creates and caches the view of each question of the current survey.</summary>
    public interface IQuestionViewService
    {
        ContentView GetOrCreateQuestionView(int questionIndex, QuestionModel question, object viewModel);
        void InitializeCache(int questionCount);
        void ClearCache();
        ContentView? GetCachedQuestionView(int questionIndex);
    }
}

using EvnoNex.Models;
using EvnoNex.ViewModels;
using Microsoft.Maui.Controls;

namespace EvnoNex.Services.Interfaces
{
    /// <summary>Builds the view matching a question type.</summary>
    public interface IQuestionFactory
    {
        ContentView CreateQuestionView(string questionType, SurveyViewModel viewModel, QuestionModel question);
    }
}

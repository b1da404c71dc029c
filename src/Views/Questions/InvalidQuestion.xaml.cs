/*
 * Builds a content view whose XAML bindings resolve against the supplied survey view model.
 */
using EvnoNex.ViewModels;

namespace EvnoNex.Views.Questions;

public partial class InvalidQuestion : ContentView
{
    public InvalidQuestion(SurveyViewModel surveyViewModel) {
        InitializeComponent();
        BindingContext = surveyViewModel;
    }
}

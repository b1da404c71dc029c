#pragma warning disable

namespace EvnoNex.Views.Questions;

public partial class InvalidQuestion : global::Microsoft.Maui.Controls.ContentView
{
    public InvalidQuestion(EvnoNex.ViewModels.SurveyViewModel surveyViewModel) {
        InitializeComponent();
        BindingContext = surveyViewModel;
    }
}

/*
 * Shows a slider question whose range comes from the question's choices, parsed as integers. A
 * stored result can be pushed into the slider and label through the dispatcher. User moves are
 * passed to the survey view model, and the label shows the rounded value.
 */
using EvnoNex.Helpers;
using EvnoNex.Models;
using EvnoNex.ViewModels;

namespace EvnoNex.Views.Questions;

public partial class SliderQuestion : ContentView
{
    public SliderQuestion(SurveyViewModel viewModel, QuestionModel question)
    {
        InitializeComponent();
        BindingContext = viewModel;

        if (question.Choices is not null)
        {
            // Each choice must parse as an integer, or int.Parse throws. For example, choices "1",
            // "10" and "5" give a range of 1 to 10.
            var intList = question.Choices.Select(int.Parse).ToList();

            Application.Current.Dispatcher.Dispatch(() =>
            {
                SliderFromQuestion.Minimum = intList.Min();
                SliderFromQuestion.Maximum = intList.Max();
            });
        }
    }

    public void ChangeResult(object result)
    {
        if (result is null) return;

        Application.Current.Dispatcher.Dispatch(() =>
        {
            // The result is parsed to a double and shown both on the slider and as label text.
            double value = ConvertDecimalToCurrentCulture.ConvertStringToDouble(result.ToString());
            SliderFromQuestion.Value = value;
            LabelValue.Text = value.ToString();
        });
    }

    void OnResultChanged(object sender, EventArgs e)
    {
        ((SurveyViewModel)BindingContext).ResultChanged(sender, e);

        // Rounding -0.4 gives negative zero, which would print as "-0". Because -0 == 0 is true,
        // this check sets it to plain 0.
        double value = Math.Round(((ValueChangedEventArgs)e).NewValue);
        if (value == -0)
            value = 0;

        LabelValue.Text = value.ToString();
    }
}

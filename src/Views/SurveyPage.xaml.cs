/*
 * Shows a survey whose view model arrives through the constructor and becomes the binding context;
 * appearing, hardware back, button and result events all go to that view model.
 */
using EvnoNex.Resources.Localization;
using EvnoNex.ViewModels;
using Microsoft.Maui.Platform;

namespace EvnoNex.Views;

public partial class SurveyPage : ContentPage
{
    public SurveyPage(SurveyViewModel viewModel)
    {
        InitializeComponent();

        BindingContext = viewModel;
    }

    /// <summary>
    /// The cast throws if BindingContext is later set to anything other than a SurveyViewModel.
    /// </summary>
    SurveyViewModel ViewModel => (SurveyViewModel)BindingContext;

    protected override void OnAppearing()
    {
        base.OnAppearing();
        ViewModel.OnAppearing();
    }

    protected override bool OnBackButtonPressed()
    {
        if (BindingContext is SurveyViewModel viewModel)
        {
            viewModel.OnBackAsync(true);
            // Returning true in both branches cancels the platform's default back navigation,
            // leaving it to OnBackAsync.
            return true;
        }

        return true;
    }

    void OnBackBtnClicked(object? sender, EventArgs e) => ViewModel.GoToPreviousQuestion();

    void OnNextBtnClicked(object? sender, EventArgs e) => ViewModel.GoToNextQuestion();

    void OnResultChanged(object? sender, EventArgs e) => ViewModel.ResultChanged(sender, e);
}

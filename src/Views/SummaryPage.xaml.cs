using EvnoNex.ViewModels;

namespace EvnoNex.Views;

/// <summary>Recap of a form's questions and answers (route "SummaryPage").</summary>
public partial class SummaryPage : ContentPage
{
    public SummaryPage(SummaryViewModel viewModel)
    {
        InitializeComponent();
        BindingContext = viewModel;
    }
}

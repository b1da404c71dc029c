/*
 * Page code-behind that forwards its cancel and confirm button clicks to the injected
 * EditAnswerViewModel.
 */
using EvnoNex.ViewModels;

namespace EvnoNex.Views;

public partial class EditAnswerPage : ContentPage
{
    public EditAnswerPage(EditAnswerViewModel vm)
    {
        InitializeComponent();
        // Both handlers cast BindingContext back to EditAnswerViewModel, so assigning any other
        // type makes them throw.
        BindingContext = vm;
    }

    protected void OnCancelBtnClicked(object sender, EventArgs e)
    {
        ((EditAnswerViewModel)BindingContext).CancelEdit();
        EditAnswerViewModel.GoBackToEditFormPage();
    }

    protected void OnConfirmBtnClicked(object sender, EventArgs e)
    {
        ((EditAnswerViewModel)BindingContext).ConfirmEdit();
    }
}

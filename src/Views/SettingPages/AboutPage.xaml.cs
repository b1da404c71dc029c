using EvnoNex.Services;
using EvnoNex.ViewModels;

namespace EvnoNex.Views.SettingPages;

public partial class AboutPage : ContentPage
{
    public AboutPage(SettingViewModel vm)
    {
        InitializeComponent();
        
        // Later casts assume BindingContext stays a SettingViewModel; assigning another type makes
        // OnAppearing and OnLicensesClicked throw InvalidCastException.
        BindingContext = vm;
    }
    protected override void OnAppearing()
    {
        base.OnAppearing();
        ((SettingViewModel)BindingContext).OnAppearing();
    }
    
    /// <summary>
    /// Ouvre page pour changer les permissions de l'application
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    public void OnSetPermissionsClicked(object? sender, EventArgs e)
    {
        // Static call, so it does not use the bound view model instance.
        SettingViewModel.OnSetPermissionsClicked();
    }
    
    /// <summary>
    /// Ouvre page des licences open source de l'application
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    public async void OnLicensesClicked(object? sender, EventArgs e)
    {
        await ((SettingViewModel)BindingContext).NavigateToLicenses();
    }
}

/*
 * Shows the licenses list, takes its view model from the constructor, forwards appearing to it,
 * and asks it to open a tapped item's detail.
 */
using EvnoNex.Models;
using EvnoNex.ViewModels;

namespace EvnoNex.Views.SettingPages;

public partial class LicensesPage : ContentPage
{
    public LicensesPage(LicensesViewModel vm)
    {
        InitializeComponent();
        BindingContext = vm;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        ((LicensesViewModel)BindingContext).OnAppearing();
    }

    async void OnLicenseSelected(object sender, SelectionChangedEventArgs e)
    {
        var cv = sender as CollectionView;
        if (e.CurrentSelection.FirstOrDefault() is LicenseInfo item)
            await ((LicensesViewModel)BindingContext).NavigateToLicenseDetail(item);

        // Clearing the selection lets the same item be tapped again; the SelectionChanged this
        // raises has no current selection, so nothing navigates.
        cv!.SelectedItem = null;
    }
}

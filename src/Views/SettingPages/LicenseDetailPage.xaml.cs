/*
 * Page whose bindings come from the view model passed to its constructor; button clicks are
 * forwarded to that model's OpenLicenseUrl.
 */
namespace EvnoNex.Views.SettingPages;

public partial class LicenseDetailPage : ContentPage
{
	public LicenseDetailPage(ViewModels.LicenseDetailViewModel vm)
	{
		InitializeComponent();

		BindingContext = vm;
	}

	private async void OnOpenLicenseClicked(object? sender, EventArgs e)
	{
		// The cast assumes BindingContext still holds the constructor's view model; any other
		// object throws here.
		await ((ViewModels.LicenseDetailViewModel)BindingContext).OpenLicenseUrl();
	}
}

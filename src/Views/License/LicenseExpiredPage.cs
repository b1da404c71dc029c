using EvnoNex.Resources.Localization;
using EvnoNex.Services.Interfaces;

namespace EvnoNex.Views.License;

/// <summary>Where the licence gate sends the user whose licence has expired: enter a new licence number.</summary>
public class LicenseExpiredPage : ContentPage
{
    private readonly ILicenseSpringService _licenseSpringService;

    public LicenseExpiredPage(ILicenseSpringService licenseSpringService)
    {
        _licenseSpringService = licenseSpringService;
        Shell.SetNavBarIsVisible(this, false);
        var enterKey = new Button { Text = AppResources.EnterLicenseNumber };
        enterKey.Clicked += async (_, _) => await Shell.Current.GoToAsync("LicenseSpringPage");
        Content = new VerticalStackLayout
        {
            Padding = 30,
            Spacing = 20,
            Children = { new Label { Text = AppResources.LicenseExpiredMessage }, enterKey },
        };
    }

    /// <summary>Back from LicenseSpringPage: the gate opens once the new licence checks out.</summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        try
        {
            if (await _licenseSpringService.CheckLicense())
                await Shell.Current.GoToAsync("..");
        }
        catch (Exception ex)
        {
            Console.WriteLine($"License check failed: {ex.Message}");
        }
    }

    /// <summary>The back button does not pass the gate.</summary>
    protected override bool OnBackButtonPressed() => true;
}

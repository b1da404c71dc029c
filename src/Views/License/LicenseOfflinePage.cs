using EvnoNex.Resources.Localization;
using EvnoNex.Services.Interfaces;

namespace EvnoNex.Views.License;

/// <summary>Where the licence gate sends the user whose licence could not be checked online: retry once connected.</summary>
public class LicenseOfflinePage : ContentPage
{
    public LicenseOfflinePage(ILicenseSpringService licenseSpringService)
    {
        Shell.SetNavBarIsVisible(this, false);
        var retry = new Button { Text = AppResources.Retry };
        retry.Clicked += async (_, _) =>
        {
            try
            {
                if (await licenseSpringService.CheckLicense())
                    await Shell.Current.GoToAsync("..");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"License check failed: {ex.Message}");
            }
        };
        Content = new VerticalStackLayout
        {
            Padding = 30,
            Spacing = 20,
            Children = { new Label { Text = AppResources.LicenseOfflineMessage }, retry },
        };
    }

    /// <summary>The back button does not pass the gate.</summary>
    protected override bool OnBackButtonPressed() => true;
}

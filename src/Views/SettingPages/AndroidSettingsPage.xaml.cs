using EvnoNex.Services.Interfaces;
using EvnoNex.ViewModels;

namespace EvnoNex.Views.SettingPages;

public partial class AndroidSettingsPage : ContentPage
{
    private readonly IDeviceSettingsService _deviceSettingsService;


    public AndroidSettingsPage(IDeviceSettingsService deviceSettingsService)
    {
        InitializeComponent();
        _deviceSettingsService = deviceSettingsService;
        SetPlatformSpecificItems();
    }

    private void SetPlatformSpecificItems()
    {
        var items = new List<string>
        {
            "WifiSetting",
            "ApplicationSettings"
        };
#if ANDROID
        items.Add("LocalFiles");
#endif

        var collectionView = this.FindByName<CollectionView>("SettingsCollectionView");
        if (collectionView != null)
        {
            collectionView.ItemsSource = items;
        }
    }

    private async void OnWifiSettingTapped(object sender, TappedEventArgs e)
    {
        try
        {
            await _deviceSettingsService.OpenWifiSettings();
        }
        catch (Exception ex)
        {
            await DisplayAlert("Error", $"Unable to open wifi settings: {ex.Message}", "OK");
        }
    }

    private async void OnApplicationSettingsTapped(object sender, TappedEventArgs e)
    {
        try
        {
            await _deviceSettingsService.OpenApplicationSettings();
        }
        catch (Exception ex)
        {
            await DisplayAlert("Error", $"Unable to open application settings: {ex.Message}", "OK");
        }
    }

    private async void OnLocalFilesTapped(object sender, TappedEventArgs e)
    {
        try
        {
            await _deviceSettingsService.OpenLocalFiles();
        }
        catch (Exception ex)
        {
            await DisplayAlert("Error", $"Unable to open local files: {ex.Message}", "OK");
        }
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
    }
}

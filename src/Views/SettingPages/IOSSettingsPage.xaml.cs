/*
 * Shows a settings page whose list holds two entries, Wi-Fi and application settings, set once
 * from the constructor. Taps call the injected device-settings service to open the matching system
 * screen, and any exception becomes an error alert.
 */
using EvnoNex.Resources.Localization;
using EvnoNex.Resources.Templates;
using EvnoNex.Services.Interfaces;
using EvnoNex.ViewModels;

namespace EvnoNex.Views.SettingPages;

public partial class IOSSettingsPage : ContentPage {
    private readonly IDeviceSettingsService _deviceSettingsService;
    public IOSSettingsPage(IDeviceSettingsService deviceSettingsService) {
        InitializeComponent();

        _deviceSettingsService = deviceSettingsService;

        // Must follow InitializeComponent, since FindByName only finds elements once the XAML is
        // loaded.
        SetIOSSpecificItems();
    }

    /// <summary>
    /// 设置iOS特定的设置项
    /// </summary>
    private void SetIOSSpecificItems() {
        List<string> items = ["WifiSetting", "ApplicationSettings"];
        // If no element has this name, the lookup gives null and the list stays empty without
        // error.
        var collectionView = this.FindByName<CollectionView>("SettingsCollectionView");
        if (collectionView != null) {
            collectionView.ItemsSource = items;
        }
    }

    /// <summary>
    /// The handler is async void, so the catch keeps a failed open from escaping the event handler.
    /// </summary>
    private async void OnWifiSettingTapped(object? sender, TappedEventArgs e) {
        try {
            // 调用iOS设备设置服务打开WiFi设置页面
            await _deviceSettingsService.OpenWifiSettings();
        }
        catch (Exception ex) {
            // 捕获并显示错误信息
            await DisplayAlert("Error", $"Unable to open wifi settings: {ex.Message}", "OK");
        }
    }

    private async void OnApplicationSettingsTapped(object? sender, TappedEventArgs e) {
        try {
            // 调用iOS设备设置服务打开应用程序设置页面
            await _deviceSettingsService.OpenApplicationSettings();
        }
        catch (Exception ex) {
            // 捕获并显示错误信息
            await DisplayAlert("Error", $"Unable to open application settings: {ex.Message}", "OK");
        }
    }

    /// <summary>
    /// Nothing extra happens here, and the list is not refreshed each time the page appears.
    /// </summary>
    protected override void OnAppearing() {
        base.OnAppearing();
    }
}

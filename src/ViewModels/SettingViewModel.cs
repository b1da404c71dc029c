/*
 * Builds the settings list, the connection text, the version and the permission states each time
 * the page appears, and runs sync and form import for the page. The parameterless constructor
 * leaves every service null. OnAppearing and Sync check for that case: OnAppearing then shows the
 * not-connected text and leaves Permissions empty, and Sync returns at once.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using EvnoNex.Helpers;
using EvnoNex.Models;
using EvnoNex.Resources.Localization;
using EvnoNex.Services;
using EvnoNex.Services.Interfaces;
using Microsoft.Extensions.DependencyInjection;

namespace EvnoNex.ViewModels;

/// <summary>The settings tab and the About page: settings list, connection state, version, permissions and sync.</summary>
public partial class SettingViewModel : ObservableObject
{
    private readonly IAuthenticationStateService? _authenticationStateService;
    private readonly IPermissionService? _permissionService;
    private readonly FormSyncService? _formSyncService;
    private readonly IFileOperationService? _fileOperationService;

    [ObservableProperty]
    private bool isLoading;

    [ObservableProperty]
    private bool connected;

    [ObservableProperty]
    private string version = string.Empty;

    [ObservableProperty]
    private ObservableCollection<string> permissions = new();

    public ObservableCollection<SettingItem> SettingOptions { get; } = new();

    /// <summary>For the XAML of the settings sub-pages, which bind nothing from it.</summary>
    public SettingViewModel() { }

    public SettingViewModel(IAuthenticationStateService authenticationStateService, IPermissionService permissionService,
        FormSyncService formSyncService, IFileOperationService fileOperationService)
    {
        _authenticationStateService = authenticationStateService;
        _permissionService = permissionService;
        _formSyncService = formSyncService;
        _fileOperationService = fileOperationService;
        // This handler is never removed, so Connected follows sign-in changes for the whole life
        // of this object, also while the page is hidden.
        authenticationStateService.AuthenticationStateChanged += (_, _) => Connected = authenticationStateService.IsConnected;
    }

    public async Task OnAppearing()
    {
        IsLoading = true;
        try
        {
            // Comparing with true turns a missing service into false.
            Connected = _authenticationStateService?.IsConnected == true;
            Version = AppSettings.Version;
            // When connected, shows the user name and the client name joined by a dash; otherwise,
            // the not-connected text.
            string connection = Connected ? $"{await AppSettings.GetUsernameAsync()} - {AppSettings.ClientName}" : AppResources.NotConnected;
            // Cleared first so that each appearance rebuilds the six items instead of appending
            // another six.
            SettingOptions.Clear();
            SettingOptions.Add(new SettingItem { Type = SettingItemType.ServerConnection, Title = AppResources.ServerConnection, OtherText = connection, IconSource = "cloud_done_24dp.png" });
            SettingOptions.Add(new SettingItem { Type = SettingItemType.DeviceSettings, Title = AppResources.ApplicationSettings, IconSource = "settings_24dp_e3e3e3_fill0_wght400_grad0_opsz24.png" });
            SettingOptions.Add(new SettingItem { Type = SettingItemType.License, Title = AppResources.LicenseNumber, IconSource = "ic_baseline_check_circle_24.png" });
            SettingOptions.Add(new SettingItem { Type = SettingItemType.Licenses, Title = AppResources.OpenSourceLicenses, IconSource = "list_alt_24dp_e3e3e3_fill0_wght400_grad0_opsz24.png" });
            SettingOptions.Add(new SettingItem { Type = SettingItemType.About, Title = AppResources.About, IconSource = "icon.png" });
            SettingOptions.Add(new SettingItem { Type = SettingItemType.ImportForm, Title = AppResources.ImportForm, IconSource = "download_24dp_e3e3e3_fill0_wght400_grad0_opsz24_big.png" });

            // A new collection is assigned rather than the old one being filled, so the generated
            // property raises its change. The three checks are awaited one after another, and each
            // line reads like "Camera : Granted", as built by Permission.
            if (_permissionService != null)
                Permissions = new ObservableCollection<string>
                {
                    Permission(AppResources.Location, await _permissionService.CheckLocationPermission()),
                    Permission(AppResources.Camera, await _permissionService.CheckCameraPermission()),
                    Permission(AppResources.Files, await _permissionService.CheckFilePermission()),
                };
        }
        catch (Exception ex)
        {
            // On an exception, the setting items added so far stay, and Permissions keeps its
            // previous collection.
            Console.WriteLine($"Error loading the settings: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    private static string Permission(string name, bool granted) => $"{name} : {(granted ? AppResources.Granted : AppResources.Denied)}";

    public async Task Sync()
    {
        // Same guard as the home tab's Sync: nothing happens while loading or when no user is
        // signed in.
        if (IsLoading || _authenticationStateService?.CurrentUser is not { } user)
            return;

        IsLoading = true;
        try
        {
            // Unlike MainPageViewModel.Sync, this does not reload the templates. An exception from
            // SyncAsync reaches the caller after IsLoading is reset.
            var result = await _formSyncService!.SyncAsync(user);
            await ErrorPopupHelper.ShowPopup(AppResources.EvnoNex, result.Message);
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Import runs here instead of navigating. About, Licenses and DeviceSettings map to their own
    /// routes, and every other type, ServerConnection and License included, opens
    /// LicenseSpringPage.
    /// </summary>
    public Task NavigateToSetting(SettingItem item) => item.Type == SettingItemType.ImportForm ? ImportForm() : Shell.Current.GoToAsync(item.Type switch
    {
        SettingItemType.About => "AboutPage",
        SettingItemType.Licenses => "LicensesPage",
        SettingItemType.DeviceSettings => "AndroidSettingsPage",
        _ => "LicenseSpringPage",
    });

    /// <summary>Adds a form template picked from the device's files, and says which one (or why not).</summary>
    public async Task ImportForm()
    {
        try
        {
            // A null result shows no popup; an exception's message is shown in the same popup
            // instead.
            if (await _fileOperationService!.PickAndSaveFileAsync() is { } name)
                await ErrorPopupHelper.ShowPopup(AppResources.ImportForm, string.Format(AppResources.FormImported, name));
        }
        catch (Exception ex)
        {
            await ErrorPopupHelper.ShowPopup(AppResources.ImportForm, ex.Message);
        }
    }

    public Task NavigateToLicenses() => Shell.Current.GoToAsync("LicensesPage");

    /// <summary>Opens the system page of the app's settings, where the user grants its permissions.</summary>
    public static void OnSetPermissionsClicked() =>
        Application.Current?.Handler?.MauiContext?.Services.GetService<IDeviceSettingsService>()?.OpenApplicationSettings();
}

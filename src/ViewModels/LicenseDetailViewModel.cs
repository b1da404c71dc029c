/*
 * Holds one LicenseInfo received through navigation and opens its URL in the system browser, with
 * IsLoading set while the browser launches.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EvnoNex.Models;

namespace EvnoNex.ViewModels;

/// <summary>One licence, handed over in the route's "License" parameter.</summary>
public partial class LicenseDetailViewModel : ObservableObject, IQueryAttributable
{
    [ObservableProperty]
    private LicenseInfo? license;

    [ObservableProperty]
    private bool isLoading;

    public void ApplyQueryAttributes(IDictionary<string, object> query)
    {
        if (query.TryGetValue("License", out var license))
            License = license as LicenseInfo;
    }

    /// <summary>Opens the full licence text in the browser.</summary>
    [RelayCommand]
    public async Task OpenLicenseUrl()
    {
        IsLoading = true;
        try
        {
            // License! relies on the query having carried a LicenseInfo; a missing one or a
            // malformed URL throws, and the catch only logs it.
            await Browser.Default.OpenAsync(new Uri(License!.LicenseUrl), BrowserLaunchMode.SystemPreferred);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Error opening the license: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }
}

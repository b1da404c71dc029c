/*
 * Loads the licence list from ILicenseService each time the page appears. A chosen licence is
 * passed to LicenseDetailPage through the navigation query.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using EvnoNex.Models;
using EvnoNex.Services.Interfaces;

namespace EvnoNex.ViewModels;

/// <summary>The open-source licences of the packages the app ships.</summary>
public partial class LicensesViewModel : ObservableObject
{
    private readonly ILicenseService _licenseService;

    [ObservableProperty]
    private bool isLoading;

    public LicensesViewModel(ILicenseService licenseService) => _licenseService = licenseService;

    public ObservableCollection<LicenseInfo> Licenses { get; } = new();

    public async Task OnAppearing()
    {
        IsLoading = true;
        try
        {
            // If this call throws, Clear has not run yet, so the previous list stays on screen.
            var licenses = await _licenseService.GetAllLicensesAsync();
            Licenses.Clear();
            foreach (var license in licenses)
                Licenses.Add(license);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Error loading the licenses: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// The "License" key is the one LicenseDetailViewModel reads.
    /// </summary>
    public Task NavigateToLicenseDetail(LicenseInfo license) =>
        Shell.Current.GoToAsync("LicenseDetailPage", new Dictionary<string, object> { ["License"] = license });
}

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EvnoNex.Services.Interfaces;

namespace EvnoNex.ViewModels;

/// <summary>The licence-number page: the key typed in four parts is activated and checked on the licence server.</summary>
public partial class LicenseSpringViewModel : ObservableObject
{
    private readonly ILicenseSpringService? _licenseSpringService;

    [ObservableProperty]
    private bool tabVisible = true;

    [ObservableProperty]
    private double errorOpacity;

    [ObservableProperty]
    private bool isLoading;

    [ObservableProperty]
    private bool isModalVisible;

    [ObservableProperty]
    private string modalMessage = string.Empty;

    /// <summary>For the page's XAML; the page replaces it with the injected one.</summary>
    public LicenseSpringViewModel() { }

    public LicenseSpringViewModel(ILicenseSpringService licenseSpringService)
    {
        _licenseSpringService = licenseSpringService;
        Key = licenseSpringService.GetLicenseNumber();
    }

    // The page listens to these; in this flow it splits the key and goes back itself.
    public event Action<string[]>? KeyPartsChanged;
    public event Action? ValidationSuccessful;

    /// <summary>"XXXX-XXXX-XXXX-XXXX", as the page assembles it from its four entries.</summary>
    public string? Key { get; set; }

    public double ImageOpacity { get; } = 1;

    [RelayCommand]
    public Task OnBackAsync() => Shell.Current.GoToAsync("..");

    public void ToggleErrorVisibility() => ErrorOpacity = ErrorOpacity == 0 ? 1 : 0;

    /// <summary>Activates the key and checks the licence; an incomplete key shows the error instead.</summary>
    public async Task<bool> ValidateLicense()
    {
        if (Key is not { Length: 19 } || Key.Contains(' '))
        {
            ErrorOpacity = 1;
            return false;
        }

        IsLoading = true;
        try
        {
            _licenseSpringService!.ActivateLicense(Key);
            return await _licenseSpringService.CheckLicense();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"License validation failed: {ex.Message}");
            return false;
        }
        finally
        {
            IsLoading = false;
        }
    }

    public void ShowModal(string message)
    {
        ModalMessage = message;
        IsModalVisible = true;
    }

    public void HideModal() => IsModalVisible = false;
}

/*
 * Validates both fields, points the portal client at the server chosen by the user-name prefix,
 * and logs in. It then stores the credentials, token and client name in AppSettings. A forced
 * refresh of the authentication state logs in again from those stored values, and that service
 * then supplies IsConnected. Logout blanks the stored values and forces the same refresh, which
 * ends disconnected.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using EvnoNex.Resources.Localization;
using EvnoNex.Resources.Validation;
using EvnoNex.Resources.Validation.ValidationRules;
using EvnoNex.Services;
using EvnoNex.Services.Interfaces;

namespace EvnoNex.ViewModels;

/// <summary>The portal login sheet: logs in (the user-name prefix picks the server) and out, keeping the credentials.</summary>
public partial class LoginViewModel : ObservableObject
{
    private readonly IPortalApiService _portalApiService;
    private readonly IAuthenticationStateService _authenticationStateService;
    private readonly IEnvironmentApiService _environmentApiService;

    [ObservableProperty]
    private bool isLoading;

    [ObservableProperty]
    private string errorMessage = string.Empty;

    public LoginViewModel(IPortalApiService portalApiService, IAuthenticationStateService authenticationStateService,
        IEnvironmentApiService environmentApiService)
    {
        _portalApiService = portalApiService;
        _authenticationStateService = authenticationStateService;
        _environmentApiService = environmentApiService;
    }

    public ValidatableObject<string> Username { get; } = Required();

    public ValidatableObject<string> Password { get; } = Required();

    public bool IsConnected => _authenticationStateService.IsConnected;

    private static ValidatableObject<string> Required()
    {
        var field = new ValidatableObject<string>();
        field.Validations.Add(new IsNotNullOrEmptyRule<string> { ValidationMessage = AppResources.FieldRequired });
        return field;
    }

    /// <summary>Logs in with the fields' values; true once connected.</summary>
    public async Task<bool> LoginAsync()
    {
        ErrorMessage = string.Empty;
        // The non-short-circuit & runs both validations, so each empty field shows its message
        // even when the first one fails.
        if (!(Username.Validate() & Password.Validate()))
            return false;

        IsLoading = true;
        try
        {
            // Trimmed; GetApiUrl reads the prefix from it, while GetCleanUsername strips the
            // prefix for the login call.
            string username = Username.Value!.Trim();
            _portalApiService.UpdateBaseUrl(_environmentApiService.GetApiUrl(username));
            var user = await _portalApiService.GetUserByUsernameAndPasswordAsync(_environmentApiService.GetCleanUsername(username), Password.Value!);
            // A token starting with "Error" counts as a failed login, as does a missing user or an
            // empty token.
            if (user == null || string.IsNullOrWhiteSpace(user.Token) || user.Token.StartsWith("Error"))
            {
                // A failure text containing "Compte désactivé" shows the deactivated-account
                // message; any other failure shows the generic one.
                ErrorMessage = user?.Token.Contains("Compte désactivé") == true ? AppResources.AccountDeactivited : AppResources.LoginFailed;
                return false;
            }

            // The stored user name keeps its prefix: the authentication state logs in again on the same server.
            await AppSettings.SetUsernameAsync(username);
            await AppSettings.SetPasswordAsync(Password.Value!);
            await AppSettings.SetTokenAsync(user.Token);
            AppSettings.SetTokenRefreshTime(DateTime.Now);
            AppSettings.ClientName = await _portalApiService.GetClientName(user) ?? string.Empty;
            // Forced, because an already connected state would otherwise return early and keep the
            // previous user.
            await _authenticationStateService.RefreshAuthenticationStateAsync(forceRefresh: true);
            return _authenticationStateService.IsConnected;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Login error: {ex.Message}");
            ErrorMessage = AppResources.LoginFailed;
            return false;
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>Forgets the credentials and the token.</summary>
    public async Task LogoutAsync()
    {
        await AppSettings.SetUsernameAsync(string.Empty);
        await AppSettings.SetPasswordAsync(string.Empty);
        await AppSettings.SetTokenAsync(string.Empty);
        AppSettings.ClientName = string.Empty;
        // With the credentials now empty, this refresh clears CurrentUser, sets IsConnected to
        // false and raises the state-changed event.
        await _authenticationStateService.RefreshAuthenticationStateAsync(forceRefresh: true);
    }
}

using System;
using System.Threading.Tasks;
using EvnoNex.Models;
using EvnoNex.Services.Interfaces;

namespace EvnoNex.Services
{
    /// <summary>
    /// Holds the signed-in portal user: logs in again with the credentials kept in AppSettings, on the portal
    /// their user-name prefix chooses, stores the new token and tells listeners when the state changes.
    /// </summary>
    public class AuthenticationStateService : IAuthenticationStateService
    {
        private readonly IPortalApiService _portalApiService;
        private readonly IEnvironmentApiService _environmentApiService;
        private bool _monitoring;

        public AuthenticationStateService(IPortalApiService portalApiService, IEnvironmentApiService environmentApiService)
        {
            _portalApiService = portalApiService;
            _environmentApiService = environmentApiService;
        }

        public User? CurrentUser { get; private set; }

        public bool IsConnected { get; private set; }

        public event EventHandler? AuthenticationStateChanged;

        /// <summary>A first refresh now, then another each time the internet comes back.</summary>
        public void StartMonitoring()
        {
            if (_monitoring)
                return;
            _monitoring = true;

            Connectivity.ConnectivityChanged += (sender, args) =>
            {
                if (args.NetworkAccess == NetworkAccess.Internet)
                    _ = RefreshAuthenticationStateAsync();
            };
            _ = RefreshAuthenticationStateAsync();
        }

        /// <summary>Logs in again from the stored credentials; unless forced, only when not connected.</summary>
        public async Task RefreshAuthenticationStateAsync(bool forceRefresh = false)
        {
            if (!forceRefresh && IsConnected)
                return;

            try
            {
                string username = await AppSettings.GetUsernameAsync();
                string password = await AppSettings.GetPasswordAsync();
                User? user = null;

                if (!string.IsNullOrWhiteSpace(username) && !string.IsNullOrWhiteSpace(password))
                {
                    _portalApiService.UpdateBaseUrl(_environmentApiService.GetApiUrl(username));
                    user = await _portalApiService.GetUserByUsernameAndPasswordAsync(_environmentApiService.GetCleanUsername(username), password);
                }

                if (user != null && !string.IsNullOrWhiteSpace(user.Token) && !user.Token.StartsWith("Error"))
                {
                    await AppSettings.SetTokenAsync(user.Token);
                    AppSettings.SetTokenRefreshTime(DateTime.Now);

                    // The same user keeps the same object, so callers holding it (FormSyncService's retry) use the new token.
                    if (CurrentUser != null && CurrentUser.Username == user.Username)
                        CurrentUser.Token = user.Token;
                    else
                        CurrentUser = user;
                    IsConnected = true;
                }
                else
                {
                    Console.WriteLine("Authentication refresh: not connected (" + (user?.Token ?? "no answer") + ")");
                    CurrentUser = null;
                    IsConnected = false;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error refreshing authentication state: {ex.Message}");
                CurrentUser = null;
                IsConnected = false;
            }

            AuthenticationStateChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}

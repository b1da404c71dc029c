using System;
using System.Threading.Tasks;
using EvnoNex.Models;

namespace EvnoNex.Services.Interfaces
{
    /// <summary>Holds the signed-in portal user and keeps the authentication state up to date.</summary>
    public interface IAuthenticationStateService
    {
        User? CurrentUser { get; }
        bool IsConnected { get; }
        event EventHandler? AuthenticationStateChanged;
        void StartMonitoring();
        Task RefreshAuthenticationStateAsync(bool forceRefresh = false);
    }
}

using EvnoNex.Helpers;
using EvnoNex.Services.Interfaces;
using EvnoNex.Views;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Threading.Tasks;

namespace EvnoNex
{
    public partial class App : Application
    {
        public App()
        {
            try
            {
                InitializeComponent();
            }
            catch (Exception ex)
            {
                CrashLogger.LogException(ex, "App Constructor");
                throw;
            }
        }

        protected override Window CreateWindow(IActivationState? activationState)
        {
            try
            {
                // AppShell handles its own initialization
                return new Window(new AppShell())
                {
                    Title = "VALVOBEX Form"
                };
            }
            catch (Exception ex)
            {
                CrashLogger.LogException(ex, "App.CreateWindow");
                throw;
            }
        }

        protected override void OnStart()
        {
            base.OnStart();

            _ = Task.Run(async () =>
            {
                try
                {
                    await WarmUpServicesAsync().ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    await CrashLogger.LogExceptionAsync(ex, "App.WarmUpServicesAsync");
                }
            });

            // Start authentication monitoring
            StartAuthenticationMonitoring();
        }

        private static async Task WarmUpServicesAsync()
        {
            await Task.Delay(10);
        }

        private static void StartAuthenticationMonitoring()
        {
            try
            {
                var services = Current?.Handler?.MauiContext?.Services;
                if (services == null)
                {
                    _ = CrashLogger.LogMessageAsync("Services not available", "App.StartAuthenticationMonitoring");
                    return;
                }

                var authStateService = services.GetRequiredService<IAuthenticationStateService>();
                if (authStateService == null)
                {
                    _ = CrashLogger.LogMessageAsync("AuthenticationStateService not found", "App.StartAuthenticationMonitoring");
                    return;
                }

                authStateService.StartMonitoring();
            }
            catch (Exception ex)
            {
                CrashLogger.LogException(ex, "App.StartAuthenticationMonitoring");
            }
        }
    }
}

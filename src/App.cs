/*
 * Starts the app by building the main window around the shell. On start it launches background
 * service warm-up, starts authentication-state monitoring and runs the licence check. Monitoring
 * and the licence check look services up through the current application's handler context, so
 * they need the handler to be attached already. The shell also calls CheckLicenseAsync on tab
 * navigation. Each failure path logs through CrashLogger and rethrows only when building the app
 * or window fails.
 */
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
                // The plain throw keeps the original stack trace, so the failure is both logged
                // and still reaches the runtime.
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

            // The task is discarded so OnStart returns at once; since nothing awaits it, the catch
            // inside is the only place its exceptions are observed.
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

            // The licence gate: an unlicensed start goes to the licence pages
            _ = CheckLicenseAsync();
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
                // Services is null when the handler or its context is not yet attached; monitoring
                // is then skipped for this start, with a log entry, and is not retried here.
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
                // Logged but not rethrown, so a monitoring failure does not stop OnStart from
                // going on to the licence check.
                CrashLogger.LogException(ex, "App.StartAuthenticationMonitoring");
            }
        }

        /// <summary>
        /// Checks the licence and, when it does not pass, opens the licence number page (no licence), the expired page
        /// or the offline page (a licence that could not be checked).
        /// </summary>
        internal static async Task CheckLicenseAsync()
        {
            try
            {
                var licenseSpringService = Current?.Handler?.MauiContext?.Services.GetRequiredService<ILicenseSpringService>();
                // Returns early when the service cannot be reached or the licence passes; only a
                // failed check leads to navigation.
                if (licenseSpringService == null || await licenseSpringService.CheckLicense())
                    return;

                // An empty licence number gives LicenseSpringPage, and a stored number that
                // IsLicenseExpired reports as expired gives LicenseExpiredPage. Any other failed
                // check gives LicenseOfflinePage. These names must match routes registered in
                // AppShell.
                var route = string.IsNullOrEmpty(licenseSpringService.GetLicenseNumber()) ? "LicenseSpringPage"
                    : licenseSpringService.IsLicenseExpired() ? "LicenseExpiredPage"
                    : "LicenseOfflinePage";
                await Shell.Current.GoToAsync(route);
            }
            catch (Exception ex)
            {
                CrashLogger.LogException(ex, "App.CheckLicenseAsync");
            }
        }
    }
}

/*
 * Sets up the shell by registering the page routes used for navigation and remembering each tab's
 * title. On every navigation it shows only the current tab's title and blanks the rest. Titles are
 * saved once from the first TabBar into a dictionary keyed by Tab, and only tabs in it are ever
 * retitled, so saving must come before the first update. Landing on the main, entries or settings
 * page re-runs the app's licence check.
 */
using EvnoNex.Helpers;
using EvnoNex.Resources.Localization;
using EvnoNex.Views;
using EvnoNex.Views.License;
using EvnoNex.Views.Questions;
using EvnoNex.Views.SettingPages;
using Microsoft.Maui.Controls.Xaml;

namespace EvnoNex
{
    public partial class AppShell : Shell
    {
        /// <summary>
        /// Holds each tab's title from load time, because UpdateTabTitles overwrites Tab.Title and
        /// the original would otherwise be lost.
        /// </summary>
        private readonly Dictionary<Tab, string> _originalTitles = new();

        public AppShell()
        {
            try
            {
                InitializeComponent();

                // Register routes first (synchronous, fast)
                RegisterRoutes();

                // Subscribe to navigation events
                StoreOriginalTitles();
                Navigated += OnShellNavigated;
                // Applies the title rule to the starting location without waiting for a
                // navigation.
                UpdateTabTitles();
            }
            catch (Exception ex)
            {
                CrashLogger.LogException(ex, "AppShell.Constructor");
                throw;
            }
        }

        /// <summary>
        /// These route strings are the ones passed to GoToAsync, including the three licence routes
        /// chosen by App.CheckLicenseAsync. A failure is only written to the console, and the
        /// constructor carries on.
        /// </summary>
        private static void RegisterRoutes()
        {
            try
            {
                Routing.RegisterRoute("SurveyPage", typeof(SurveyPage));
                Routing.RegisterRoute("EditFormPage", typeof(EditFormPage));
                Routing.RegisterRoute("EditAnswerPage", typeof(EditAnswerPage));
                Routing.RegisterRoute("SummaryPage", typeof(SummaryPage));
                Routing.RegisterRoute("LicenseDetailPage", typeof(LicenseDetailPage));
                Routing.RegisterRoute("LicensesPage", typeof(LicensesPage));
                Routing.RegisterRoute("AndroidSettingsPage", typeof(AndroidSettingsPage));
                Routing.RegisterRoute("AboutPage", typeof(AboutPage));
                Routing.RegisterRoute("Barcodescanner", typeof(BarcodeScannerPage));
                Routing.RegisterRoute("FullscreenImage", typeof(FullscreenImagePage));
                Routing.RegisterRoute("LicenseSpringPage", typeof(LicenseSpringPage));
                Routing.RegisterRoute("LicenseExpiredPage", typeof(LicenseExpiredPage));
                Routing.RegisterRoute("LicenseOfflinePage", typeof(LicenseOfflinePage));
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error registering routes: {ex.Message}");
                Console.WriteLine($"Stack Trace: {ex.StackTrace}");
            }
        }

        private void StoreOriginalTitles()
        {
            try
            {
                // Only the first shell item is examined, and only if it is a TabBar;
                // UpdateTabTitles reads the same item, so tabs anywhere else keep their titles.
                if (Items.FirstOrDefault() is TabBar tabBar)
                {
                    foreach (var shellSection in tabBar.Items)
                    {
                        if (shellSection is Tab tab)
                        {
                            _originalTitles[tab] = tab.Title;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error storing original titles: {ex.Message}");
                Console.WriteLine($"Stack Trace: {ex.StackTrace}");
            }
        }

        private void OnShellNavigated(object sender, ShellNavigatedEventArgs e)
        {
            try
            {
                // After retitling, the licence check runs fire-and-forget when the page is one of
                // the three tab pages; CheckLicenseAsync catches and logs its own errors, so this
                // handler never waits on it.
                UpdateTabTitles();

                // Back on a tab: the licence gate holds
                if (CurrentPage is MainPage or EntriesPage or SettingPage)
                    _ = App.CheckLicenseAsync();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error in OnShellNavigated: {ex.Message}");
            }
        }

        private void UpdateTabTitles()
        {
            try
            {
                if (Items.FirstOrDefault() is TabBar tabBar)
                {
                    var currentLocation = CurrentState?.Location?.OriginalString;
                    foreach (var shellSection in tabBar.Items)
                    {
                        if (shellSection is Tab tab && _originalTitles.TryGetValue(tab, out var originalTitle))
                        {
                            // A tab counts as current when the location string contains the route
                            // of any of its ShellContent items, e.g. location //MainPage matches a
                            // content route MainPage; a null saved title is then shown as empty.
                            var isCurrentTab = tab.Items.OfType<ShellContent>().Any(shellContent => currentLocation != null && currentLocation.Contains(shellContent.Route));
                            tab.Title = isCurrentTab ? originalTitle ?? string.Empty : string.Empty;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error updating tab titles: {ex.Message}");
            }
        }
    }
}

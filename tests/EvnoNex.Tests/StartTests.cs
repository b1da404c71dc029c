/*
 * Starts the real app through MauiProgram and checks the window title, the route of each of the
 * three tabs, and that the shell ends on the licence page. It then builds every routed page from
 * the app's services, and finally checks that going back or switching to a tab still lands on the
 * licence page.
 */
using EvnoNex.Views;
using EvnoNex.Views.License;
using EvnoNex.Views.Questions;
using EvnoNex.Views.SettingPages;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;

namespace EvnoNex.Tests;

public class StartTests
{
    [Fact]
    public async Task The_app_starts_on_its_tabs_behind_the_licence_gate_and_every_route_opens_its_page()
    {
        // Uses the service container of the real app, not a test set-up, so these checks cover the
        // production wiring.
        var services = MauiProgram.CreateMauiApp().Services;
        var app = (App)services.GetRequiredService<IApplication>();
        // SendStart creates the window, whose page must be the AppShell.
        var window = app.SendStart();

        var shell = Assert.IsType<AppShell>(window.Page);
        Assert.Equal("VALVOBEX Form", window.Title);
        Assert.Equal(new[] { "MainPage", "EntriesPage", "SettingPage" }, shell.Items.SelectMany(i => i.Items).Select(tab => tab.Items[0].Route));
        // The licence gate redirects asynchronously, so the test waits for the licence page.
        await SurveyApp.Until(() => shell.CurrentPage is LicenseSpringPage);

        // Each page AppShell routes to is made from the app's services, as Shell makes it.
        foreach (var page in new[] { typeof(MainPage), typeof(EntriesPage), typeof(SettingPage), typeof(SurveyPage), typeof(EditFormPage),
                     typeof(EditAnswerPage), typeof(SummaryPage), typeof(LicenseDetailPage), typeof(LicensesPage), typeof(AndroidSettingsPage),
                     typeof(AboutPage), typeof(BarcodeScannerPage), typeof(FullscreenImagePage), typeof(LicenseExpiredPage), typeof(LicenseOfflinePage) })
            Assert.IsType(page, ActivatorUtilities.GetServiceOrCreateInstance(services, page));

        // Leaving the licence page for a tab does not pass the gate.
        await shell.GoToAsync("..");
        // Going back from the licence page returns to it, so the gate stays closed.
        await SurveyApp.Until(() => shell.CurrentPage is LicenseSpringPage);
        // An absolute route to the settings tab is redirected to the licence page as well.
        await shell.GoToAsync("//SettingPage");
        await SurveyApp.Until(() => shell.CurrentPage is LicenseSpringPage);
    }
}

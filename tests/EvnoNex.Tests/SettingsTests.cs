/*
 * Drives the settings tab, its pages and the login sheet through their views and bound view
 * models, with the portal fixture answering the network calls. Start rebuilds the app around a
 * SettingPage: services from the fixture plus file repositories in a per-test folder, App.xaml's
 * resources, a Shell and the settings routes. Tests select list items, press buttons and poll with
 * Until for asynchronous work. Statics set by a test (permission statuses, the picked file,
 * started activities) are cleared in Dispose.
 */
using EvnoNex.Models;
using EvnoNex.Repositories;
using EvnoNex.Repositories.Interfaces;
using EvnoNex.Resources.Localization;
using EvnoNex.Resources.Templates;
using EvnoNex.Services;
using EvnoNex.Services.Interfaces;
using EvnoNex.ViewModels;
using EvnoNex.Views;
using EvnoNex.Views.License;
using EvnoNex.Views.SettingPages;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls.Xaml;
using Microsoft.Maui.Storage;
using AndroidApp = Android.App.Application;

namespace EvnoNex.Tests;

/// <summary>The settings tab, its pages and the login sheet, used as the user does, against the portal replacement.</summary>
public class SettingsTests : IClassFixture<PortalFixture>, IDisposable
{
    /// <summary>
    /// The account and password the login test expects the portal fixture to accept, used behind a
    /// "qa:" prefix.
    /// </summary>
    private const string Technicien = "technicien@foretboreale.qc.ca", Password = "Epinette2024!";
    /// <summary>
    /// Android intent actions that the device settings pages and the about page's permission button
    /// are expected to start.
    /// </summary>
    private const string Wifi = "android.settings.WIFI_SETTINGS", AppDetails = "android.settings.APPLICATION_DETAILS_SETTINGS";
    private readonly PortalFixture _portal;
    /// <summary>
    /// A fresh GUID folder for each test instance keeps its templates and filled forms apart from
    /// other tests.
    /// </summary>
    private readonly string _folder = Path.Combine(TestEnvironment.Root, Guid.NewGuid().ToString("N"));

    public SettingsTests(PortalFixture portal) => _portal = portal;

    /// <summary>
    /// These are static test doubles shared by every test, so they are reset here, or a denied
    /// permission or a missing activity would carry over into the next test.
    /// </summary>
    public void Dispose()
    {
        Permissions.Statuses.Clear();
        FilePicker.Default.PickedFile = null;
        AndroidApp.Context.StartedActivities.Clear();
        AndroidApp.Context.MissingActivities.Clear();
    }

    /// <summary>
    /// Gives the Application a handler whose MauiContext carries this test's services, so code that
    /// resolves services through the app's handler gets them.
    /// </summary>
    private sealed class AppHandler(IServiceProvider services) : IElementHandler
    {
        public IMauiContext? MauiContext { get; } = new MauiContext(services);
    }

    /// <summary>The app as MauiProgram and AppShell set it up (services, App.xaml's resources, routes), showing the settings tab.</summary>
    private (ServiceProvider Services, SettingPage Page) Start(ApiSettings? settings = null)
    {
        // The same template repository is registered and handed to the FileOperationService of the
        // filled-form repository, so an imported template is seen by both.
        var templates = new FormTemplateRepository(Path.Combine(_folder, "templates"));
        var services = _portal.Services(settings, s => s
            .AddSingleton<IFormTemplateRepository>(templates)
            .AddSingleton<IFilledFormRepository>(new FilledFormRepository(Path.Combine(_folder, "filled"), new FileOperationService(templates)))
            .AddTransient<IFileOperationService, FileOperationService>().AddTransient<FormSyncService>()
            .AddTransient<IPermissionService, PermissionService>()
            .AddSingleton<IDeviceSettingsService, DeviceSettingsService>()
            .AddTransient<ILicenseService>(_ => new LicenseService(new HttpClient(new LicenceTests.Registry(_ => throw new HttpRequestException("offline")))))
            .AddSingleton<SettingViewModel>().AddTransient<LicensesViewModel>().AddTransient<LicenseDetailViewModel>().AddTransient<LicenseSpringViewModel>());
        // Loads App.xaml into a new Application so that the pages' static resources and styles
        // resolve.
        var app = new Application().LoadFromXaml(typeof(AppSettings).Assembly, "App.xaml");
        app.Handler = new AppHandler(services);
        // Set before the Shell is made so that the Shell and the pages it routes to can be built
        // from these services.
        Shell.Services = services;
        // The Shell is only made for its effect of becoming Shell.Current, which the tests
        // navigate through.
        _ = new Shell();
        // Each route is the page's type name, the same strings the tests pass to GoToAsync.
        foreach (var page in new[] { typeof(AboutPage), typeof(AndroidSettingsPage), typeof(LicensesPage), typeof(LicenseDetailPage),
                     typeof(LicenseSpringPage), typeof(LicenseExpiredPage), typeof(LicenseOfflinePage) })
            Routing.RegisterRoute(page.Name, page);
        // The page's constructor arguments come from the services. Adding it to a window and
        // sending Appearing lets its view model fill the settings list.
        var settingPage = ActivatorUtilities.CreateInstance<SettingPage>(services);
        app.Windows.Add(new Window(settingPage));
        settingPage.SendAppearing();
        return (services, settingPage);
    }

    /// <summary>
    /// Searches the whole visual tree below the element, including the contents of templates
    /// already built.
    /// </summary>
    private static IEnumerable<T> Find<T>(Element element) => element.GetVisualTreeDescendants().OfType<T>();

    /// <summary>
    /// Single throws when there is no button, or more than one, with that text, which fails the
    /// test.
    /// </summary>
    private static Button Button(Element element, string text) => Find<Button>(element).Single(b => b.Text == text);

    /// <summary>
    /// Setting SelectedItem on the page's first CollectionView acts like a tap on that row.
    /// </summary>
    private static void Select(Page page, object item) => Find<CollectionView>(page).First().SelectedItem = item;

    private static async Task Until(Func<bool> done)
    {
        // Polls up to 400 times every 25 ms, about ten seconds, and then asserts, so a timeout
        // fails with the condition still false.
        for (var i = 0; i < 400 && !done(); i++)
            await Task.Delay(25);
        Assert.True(done());
    }

    [Fact]
    public async Task The_login_sheet_refuses_empty_fields_a_wrong_password_and_a_disabled_account_then_logs_in_by_prefix_syncs_and_logs_out()
    {
        // BaseUrl and QAUrl point to different paths of the portal, so a login with the "qa:"
        // prefix only succeeds if the prefix picks QAUrl.
        var (services, page) = Start(new ApiSettings { BaseUrl = _portal.Url + "production/", QAUrl = _portal.Url });
        using var _ = services;
        var settings = (SettingViewModel)page.BindingContext!;
        // The first option is the server connection, shown as not connected before any login.
        Assert.Equal((SettingItemType.ServerConnection, AppResources.NotConnected), (settings.SettingOptions[0].Type, settings.SettingOptions[0].OtherText));

        // Selecting the connection row shows the login sheet together with the background overlay.
        Select(page, settings.SettingOptions[0]);
        var sheet = Find<LoginSheetFragment>(page).Single();
        var overlay = page.FindByName<BoxView>("BackgroundOverlay");
        var login = (LoginViewModel)sheet.BindingContext!;
        // The sheet's first Entry is the user name and its last Entry is the password.
        var (user, password) = (Find<Entry>(sheet).First(), Find<Entry>(sheet).Last());
        Assert.True(sheet.IsVisible && overlay.IsVisible);

        Button(sheet, AppResources.Login).SendClicked();
        // With both fields empty, each field gets exactly one FieldRequired error.
        Assert.Equal(new[] { AppResources.FieldRequired, AppResources.FieldRequired }, login.Username.Errors!.Concat(login.Password.Errors!));

        user.Text = "qa:" + Technicien;
        password.Text = "Sapin2019!";
        Button(sheet, AppResources.Login).SendClicked();
        // The login runs asynchronously, so the test waits until a message appears before checking
        // it.
        await Until(() => login.ErrorMessage != "");
        Assert.Equal(AppResources.LoginFailed, login.ErrorMessage);
        // The password is still wrong here, yet a disabled account gets AccountDeactivited rather
        // than LoginFailed.
        user.Text = "qa:ancien@foretboreale.qc.ca";
        Button(sheet, AppResources.Login).SendClicked();
        await Until(() => login.ErrorMessage == AppResources.AccountDeactivited);
        Assert.False(settings.Connected);

        user.Text = "qa:" + Technicien;

        password.Text = Password;
        Button(sheet, AppResources.Login).SendClicked();
        // After a successful login, the row shows the prefixed user name followed by the
        // organisation the portal returns.
        await Until(() => settings.SettingOptions.FirstOrDefault()?.OtherText == $"qa:{Technicien} - Coopérative forestière Boréale");
        Assert.True(settings.Connected);
        Assert.False(sheet.IsVisible || overlay.IsVisible);

        // The sync button has no text and is found by its icon file. The portal fixture offers two
        // forms to import.
        Find<Button>(page).Single(b => b.ImageSource is FileImageSource { File: "sync_24dp_e3e3e3.png" }).SendClicked();
        await Until(() => page.LastAlert != null);
        Assert.Equal((AppResources.EvnoNex, "2 form(s) imported"), page.LastAlert);

        Select(page, settings.SettingOptions[0]);
        // Logging out resets the row to NotConnected and clears the stored password to an empty
        // string.
        Button(sheet, AppResources.Logout).SendClicked();
        await Until(() => settings.SettingOptions.FirstOrDefault()?.OtherText == AppResources.NotConnected);
        Assert.False(settings.Connected);
        Assert.Equal("", await AppSettings.GetPasswordAsync());
    }

    [Fact]
    public void Settings_items_open_their_pages_and_about_shows_the_version_and_permissions()
    {
        // The version and the denied camera are set before Start, so the about page reads them
        // when it is built.
        AppSettings.Version = "2.4.1";
        Permissions.Statuses[typeof(Permissions.Camera)] = PermissionStatus.Denied;
        var (services, page) = Start();
        using var _ = services;
        var settings = (SettingViewModel)page.BindingContext!;

        var opened = new List<string>();
        // The connection row opens the sheet rather than a page, and ImportForm opens the file
        // picker, so both are left out.
        foreach (var item in settings.SettingOptions.Skip(1).Where(i => i.Type != SettingItemType.ImportForm).ToList()) // About rebuilds the list
        {
            Select(page, item);
            opened.Add(Shell.Current.CurrentPage!.GetType().Name);
        }

        // Each remaining row navigates to its page, in list order.
        Assert.Equal(new[] { "AndroidSettingsPage", "LicenseSpringPage", "LicensesPage", "AboutPage" }, opened);
        Assert.Equal("2.4.1", settings.Version);
        // Only the camera was set to denied; the other permissions are expected to report granted.
        Assert.Equal(new[] { "Location : granted", "Camera : denied", "Files : granted" }, settings.Permissions);
        // The about page's template selector supplies the permissions and licences templates,
        // which are built and used here as the page would show them.
        var about = (SettingsTemplateSelector)Shell.Current.CurrentPage!.Resources["SettingsTemplateSelector"];
        Find<Button>((Element)about.SetPermissionsTemplate!.CreateContent()!).Single().SendClicked();
        Assert.Equal(AppDetails, AndroidApp.Context.StartedActivities.Single().Action);
        Find<Button>((Element)about.LicensesTemplate!.CreateContent()!).Single().SendClicked();
        Assert.IsType<LicensesPage>(Shell.Current.CurrentPage);
    }

    [Fact]
    public async Task A_form_template_picked_on_the_device_is_imported_and_an_invalid_one_refused()
    {
        var (services, page) = Start();
        using var _ = services;
        var import = ((SettingViewModel)page.BindingContext!).SettingOptions.Single(i => i.Type == SettingItemType.ImportForm);
        var file = Path.Combine(_folder, "placette.json");
        // A minimal valid template has a title and one question; the title becomes the template's
        // key in the repository.
        File.WriteAllText(file, """{"title":"Placette importée","questions":[{"name":"essence","type":"text"}]}""");
        // The file picker double returns this file the next time the import row is selected.
        FilePicker.Default.PickedFile = new FileResult(file);

        Select(page, import);
        await Until(() => page.LastAlert != null);
        Assert.Equal((AppResources.ImportForm, string.Format(AppResources.FormImported, "Placette importée")), page.LastAlert);
        Assert.Single(services.GetRequiredService<IFormTemplateRepository>().GetFormTemplate("Placette importée")!.Questions);

        // A JSON array instead of an object is refused with the invalid-file message.
        File.WriteAllText(file, "[]");
        Select(page, import);
        // Waits until the alert differs from the earlier success message, since LastAlert still
        // holds it.
        await Until(() => page.LastAlert?.Message != string.Format(AppResources.FormImported, "Placette importée"));
        Assert.Equal("The selected JSON file is invalid and cannot be saved.", page.LastAlert?.Message);
    }

    [Fact]
    public async Task A_licence_of_the_list_opens_with_its_details_and_its_url_in_the_browser()
    {
        var (services, _) = Start();
        using var __ = services;
        await Shell.Current.GoToAsync("LicensesPage");
        var list = (LicensesViewModel)Shell.Current.CurrentPage!.BindingContext!;
        // The licence list loads asynchronously, so the test waits until IsLoading turns false.
        await Until(() => !list.IsLoading);
        var mvvm = list.Licenses.First(l => l.Name == "CommunityToolkit.Mvvm");

        Select(Shell.Current.CurrentPage, mvvm);

        var page = Assert.IsType<LicenseDetailPage>(Shell.Current.CurrentPage);
        var detail = (LicenseDetailViewModel)page.BindingContext!;
        Assert.Same(mvvm, detail.License);
        // Checks that the page's only button is bound to the command by path, then runs that
        // command directly.
        Assert.Equal(nameof(detail.OpenLicenseUrlCommand), ((Binding)Find<Button>(page).Single().Bindings["Command"]).Path);
        await detail.OpenLicenseUrlCommand.ExecuteAsync(null);
        // Browser.Opened records each URI handed to the browser, and the last one must be the
        // licence's URL.
        Assert.Equal(new Uri(mvvm.LicenseUrl), Browser.Opened.Last());
    }

    [Fact]
    public void Device_settings_pages_open_the_system_screens_and_report_a_failure()
    {
        // The Android page is built directly, so it can be tapped again after its wifi activity is
        // marked missing.
        var android = new AndroidSettingsPage(new DeviceSettingsService());
        // Builds the row that the list's template selector makes for an item and fires its single
        // tap recognizer, as a touch would.
        void Tap(ContentPage page, string item)
        {
            var list = Find<CollectionView>(page).Single();
            var row = (View)((DataTemplateSelector)list.ItemTemplate!).SelectTemplate(item, list).CreateContent()!;
            ((TapGestureRecognizer)row.GestureRecognizers.Single()).SendTapped(row);
        }

        foreach (var page in new ContentPage[] { android, new IOSSettingsPage(new DeviceSettingsService()) })
            foreach (string item in Find<CollectionView>(page).Single().ItemsSource!)
                Tap(page, item);

        // The Android page starts wifi, app details and get-content activities, and the iOS page
        // starts wifi and app details, in list order.
        Assert.Equal(new[] { Wifi, AppDetails, Android.Content.Intent.ActionGetContent, Wifi, AppDetails }, AndroidApp.Context.StartedActivities.Select(i => i.Action));
        // Marking wifi missing makes starting it fail, which the page reports in an Error alert.
        AndroidApp.Context.MissingActivities.Add(Wifi);
        Tap(android, "WifiSetting");
        Assert.Equal("Error", android.LastAlert?.Title);
        Assert.StartsWith("Unable to open wifi settings: No Activity found", android.LastAlert?.Message);
    }

    [Fact]
    public async Task A_licence_key_typed_in_four_parts_is_refused_with_the_modal_and_back_leaves()
    {
        var (services, _) = Start();
        using var __ = services;
        await Shell.Current.GoToAsync("LicenseSpringPage");
        var page = (LicenseSpringPage)Shell.Current.CurrentPage!;
        var key = (LicenseSpringViewModel)page.BindingContext!;
        var entries = Find<Entry>(page).ToList();
        var next = Button(page, AppResources.Next);

        // "ab.c" becomes "ABC": the dot is dropped and the letters are upper-cased. Next with an
        // incomplete key shows the error at full opacity.
        entries[0].Text = "ab.c";
        next.SendClicked();
        Assert.Equal(("ABC", "ABC -    -    -", 1d), (entries[0].Text, key.Key, key.ErrorOpacity));
        // Completing the part hides the error again.
        entries[0].Text = "ABCD";
        Assert.Equal(0, key.ErrorOpacity);
        Button(page, "Ok").SendClicked();
        Assert.False(key.IsModalVisible);

        // The extra "Q" of the fourth part is dropped, since each part keeps four characters,
        // hence "MNOP" in the key.
        foreach (var (entry, part) in entries.Zip(new[] { "ABCD", "EFGH", "IJKL", "MNOPQ" }))
            entry.Text = part;
        next.SendClicked();

        Assert.Equal("ABCD-EFGH-IJKL-MNOP", key.Key);
        // A complete key opens the modal with the check message, and loading has already ended
        // because the licence service is offline.
        Assert.Equal((true, AppResources.CheckLicenseNumber, 0d, false), (key.IsModalVisible, key.ModalMessage, key.ErrorOpacity, key.IsLoading));
        // Emptying the second part moves focus back to the first one, and the key shows blanks for
        // the empty part.
        entries[1].Text = ""; // its last character deleted
        Assert.Equal((true, "ABCD-    -IJKL-MNOP"), (entries[0].IsFocused, key.Key));
        // The page handles Back itself by returning true and leaves, so the Shell has no current
        // page.
        Assert.True(page.SendBackButtonPressed());
        Assert.Null(Shell.Current.CurrentPage);
    }

    [Fact]
    public async Task The_expired_and_offline_pages_keep_the_gate_closed_and_lead_to_the_licence_number()
    {
        var (services, _) = Start();
        using var __ = services;
        // The offline page is opened directly through its route.
        await Shell.Current.GoToAsync("LicenseOfflinePage");
        var offline = Shell.Current.CurrentPage!;
        // With the licence service offline, Retry keeps the user on the offline page.
        Button(offline, AppResources.Retry).SendClicked();
        Assert.Same(offline, Shell.Current.CurrentPage);
        // Back is handled by the page, which returns true and so keeps the user there.
        Assert.True(offline.SendBackButtonPressed());

        await Shell.Current.GoToAsync("LicenseExpiredPage");
        var expired = Shell.Current.CurrentPage!;
        // This button leads to the licence number page, and ".." brings the user back to the
        // expired page.
        Button(expired, AppResources.EnterLicenseNumber).SendClicked();
        Assert.IsType<LicenseSpringPage>(Shell.Current.CurrentPage);
        await Shell.Current.GoToAsync("..");
        Assert.Same(expired, Shell.Current.CurrentPage);
        Assert.True(expired.SendBackButtonPressed());
    }
}

using System.Collections;
using System.Text;
using EvnoNex.Models;
using EvnoNex.Repositories;
using EvnoNex.Repositories.Interfaces;
using EvnoNex.Resources.Constant;
using EvnoNex.Services;
using EvnoNex.Services.Interfaces;
using EvnoNex.ViewModels;
using EvnoNex.Views;
using EvnoNex.Views.Questions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.Controls.Hosting;
using Microsoft.Maui.Controls.Xaml;
using Microsoft.Maui.Hosting;

namespace EvnoNex.Tests;

/// <summary>
/// The app as MauiProgram joins the survey, the home and the Answers tabs (services, App.xaml's resources, Shell and their
/// routes), with the survey page opened on a form template or a tab shown; <paramref name="more"/> overrides services.
/// </summary>
internal sealed class SurveyApp
{
    /// <summary>
    /// Kept so ShowTab can add a window to it.
    /// </summary>
    private readonly Application _app;

    public SurveyApp(Action<IServiceCollection>? more = null)
    {
        var builder = MauiApp.CreateBuilder();
        // The services are registered here by hand in MauiProgram's manner, on the base
        // Application.
        builder.UseMauiApp<Application>();
        var services = builder.Services;
        services.AddTransient<IPermissionService, PermissionService>();
        services.AddTransient<ILocationService, LocationService>();
        services.AddTransient<IImageService, ImageService>();
        services.AddTransient<IFileOperationService, FileOperationService>();
        services.AddTransient<IQuestionValidationService, QuestionValidationService>();
        services.AddTransient<IQuestionResultService, QuestionResultService>();
        services.AddTransient<IFormNavigationService, FormNavigationService>();
        services.AddTransient<ISurveyStateService, SurveyStateService>();
        services.AddTransient<IQuestionViewService, QuestionViewService>();
        services.AddSingleton<IDeviceSettingsService, DeviceSettingsService>();
        services.AddTransient<IQuestionFactory, QuestionFactory>();
        services.AddTransient<ICollectionQuestionService, CollectionQuestionService>();
        services.AddSingleton<IIpsService>(new IpsService(DirectoryConst.IpsDatabasePath, DirectoryConst.IPS_DATABASE_ASSET_NAME));
        PortalFixture.AddPortalServices(services, new ApiSettings());
        services.AddTransient<IFormTemplateRepository, FormTemplateRepository>();
        services.AddTransient<IFilledFormRepository, FilledFormRepository>();
        services.AddScoped<SurveyViewModel>();
        services.AddTransient<SurveyPage>();
        services.AddTransient<FormSyncService>();
        services.AddSingleton<MainPageViewModel>();
        services.AddSingleton<MainPage>();
        services.AddScoped<EntriesViewModel>().AddTransient<EntriesPage>().AddTransient<EditFormPage>();
        services.AddScoped<EditAnswerViewModel>().AddTransient<EditAnswerPage>().AddScoped<SummaryViewModel>().AddTransient<SummaryPage>();
        // Runs last, so its registrations override the ones above when a single service is
        // resolved.
        more?.Invoke(services);
        Services = builder.Build().Services;
        // App.xaml's resources are loaded onto the resolved Application so the pages find them.
        _app = Services.GetRequiredService<Application>().LoadFromXaml(typeof(AppSettings).Assembly, "App.xaml");

        Shell = new Shell();
        Routing.RegisterRoute("SurveyPage", typeof(SurveyPage));
        Routing.RegisterRoute("Barcodescanner", typeof(BarcodeScannerPage));
        Routing.RegisterRoute("FullscreenImage", typeof(FullscreenImagePage));
        foreach (var page in new[] { typeof(EditFormPage), typeof(EditAnswerPage), typeof(SummaryPage) })
            Routing.RegisterRoute(page.Name, page);
    }

    public IServiceProvider Services { get; }
    public Shell Shell { get; }
    public SurveyPage Page { get; private set; } = null!;
    public SurveyViewModel Vm => (SurveyViewModel)Page.BindingContext!;

    /// <summary>Saves the template as an import does, then opens it as the home page does (or continues its backup).</summary>
    public async Task Start(string templateJson, bool continueBackup = false)
    {
        // The title the import returns is the key passed as formFileName.
        var title = (await new FormTemplateRepository().AddFormTemplateAsync(new MemoryStream(Encoding.UTF8.GetBytes(templateJson)), "form.json"))!;
        // Query values are strings. questionIndex is sent only on a fresh start; a continued
        // backup keeps its own position.
        var query = new Dictionary<string, object> { ["formFileName"] = title, ["cleanup"] = "True", ["LoadBackup"] = continueBackup ? "True" : "False" };
        if (!continueBackup)
            query["questionIndex"] = "0";
        await Shell.GoToAsync("SurveyPage", query);
        await OnSurveyPage();
    }

    /// <summary>The survey page shown, once its question is on it (another than the one <paramref name="left"/>).</summary>
    public async Task OnSurveyPage(ContentView? left = null)
    {
        await Until(() => Shell.CurrentPage is SurveyPage);
        Page = (SurveyPage)Shell.CurrentPage!;
        // The view model replaces the question view asynchronously, so wait for one other than the
        // view being left.
        await Until(() => Vm.CurrentQuestionView is { } shown && shown != left);
    }

    /// <summary>Opens the app's window on the home tab, as AppShell does; the page loads its list once shown.</summary>
    public MainPage Home() => ShowTab<MainPage>();

    /// <summary>Opens the app's window on the Shell showing the page of a tab, as AppShell's tabs do.</summary>
    public T ShowTab<T>() where T : Page
    {
        // The page comes from a DataTemplate, so Shell creates it as a tab does.
        Shell.Items.Add(new TabBar { Items = { new Tab { Items = { new ShellContent { ContentTemplate = new DataTemplate(typeof(T)) } } } } });
        _app.Windows.Add(new Window(Shell));
        Shell.SendAppearing();
        return (T)Shell.CurrentPage!;
    }

    /// <summary>Does what the {Binding} of each item view's ItemsSource does, down the items it makes.</summary>
    public static void BindItems(Element root)
    {
        // The search restarts after each assignment, because setting ItemsSource makes new item
        // views with bindings of their own. The done set makes sure each view is bound only once.
        // Only a plain property path is read; a missing context or property gives null.
        var done = new HashSet<ItemsView>();
        while (root.Find<ItemsView>().FirstOrDefault(v => done.Add(v) && v.Bindings.ContainsKey("ItemsSource")) is { } view)
            view.ItemsSource = view.BindingContext?.GetType().GetProperty(((Binding)view.Bindings["ItemsSource"]).Path)?.GetValue(view.BindingContext) as IEnumerable;
    }

    public T View<T>() where T : ContentView => Assert.IsType<T>(Vm.CurrentQuestionView);

    public void Next() => PageButton("NextBtnTxt").SendClicked();

    public void Back() => PageButton("BackBtnTxt").SendClicked();

    /// <summary>
    /// Buttons are found by the path of their Text binding, because their text is localized.
    /// </summary>
    private Button PageButton(string textBinding) =>
        Page.Find<Button>().Single(b => b.Bindings.TryGetValue("Text", out var text) && ((Binding)text).Path == textBinding);

    /// <summary>Does what the page's {Binding CurrentQuestionView} does, then what showing it does (Loaded).</summary>
    public void ShowQuestionInPage()
    {
        // The host is the only ContentView whose Content is bound.
        var host = Page.Find<ContentView>().Single(c => c.Bindings.ContainsKey("Content"));
        host.Content = Vm.CurrentQuestionView;
        host.Content!.SendLoaded();
    }

    /// <summary>Finishes on the last question and reads the filled form of that type (form title), as FilledFormRepository lists it.</summary>
    public async Task<Form> Finish(string type)
    {
        // Next on the last question finishes the form; wait until the page has been left.
        Next();
        await Until(() => Shell.CurrentPage != Page);
        // A fresh repository reads back from disk what the survey saved.
        var repository = new FilledFormRepository(new FileOperationService(new FormTemplateRepository()));
        var file = repository.GetFilledForms().Single(f => f.Type == type).FullFilename;
        return await Form.LoadSavedFormAsync(Path.Combine(DirectoryConst.FilledDirectory, file!));
    }

    /// <summary>Waits for work the user's action started and did not wait for (file I/O, async handlers).</summary>
    public static async Task Until(Func<bool> condition)
    {
        // Up to 500 × 20 ms = 10 s.
        for (var i = 0; i < 500; i++)
        {
            try
            {
                if (condition())
                    return;
            }
            catch (Exception)
            {
                // The views are being rebuilt by that work: look again.
            }
            await Task.Delay(20);
        }
        Assert.Fail("The expected state was not reached.");
    }
}

internal static class ElementSearch
{
    public static IEnumerable<T> Find<T>(this Element root) => root.GetVisualTreeDescendants().OfType<T>();
}

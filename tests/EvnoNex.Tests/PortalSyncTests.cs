/*
 * Runs the app's portal-facing services against a local portal server. PortalFixture starts that
 * server once per test class with `dotnet` on a free loopback port, and builds DI containers
 * registered the way the app registers them. PortalSyncTests signs in through AppSettings and the
 * authentication service, then checks login, URL choice, import, image download, export, full
 * sync, token expiry and offline handling. Export results are read from the server's data
 * directory. AppSettings credentials and token, Connectivity.Current and the question images
 * directory are shared state, reset in the constructors and in Dispose.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text.Json.Nodes;
using EvnoNex.Models;
using EvnoNex.Repositories;
using EvnoNex.Resources.Constant;
using EvnoNex.Services;
using EvnoNex.Services.Interfaces;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Networking;

namespace EvnoNex.Tests;

/// <summary>Starts the portal replacement (stubs/PortalServer) once, on a free loopback port.</summary>
public sealed class PortalFixture : IDisposable
{
    /// <summary>
    /// Passed to the server so tokens expire after 4 s, which keeps the expiry test short.
    /// </summary>
    public const int TokenLifetimeSeconds = 4;
    private readonly Process _server;

    public string Url { get; }
    /// <summary>
    /// The server writes the forms it receives here, one JSONL file per user.
    /// </summary>
    public string DataDir { get; } = Directory.CreateDirectory(Path.Combine(TestEnvironment.Root, "portal")).FullName;
    public JsonNode Seed { get; }

    public PortalFixture()
    {
        // The server's DLL path comes from assembly metadata under the key "PortalServer"; Single
        // fails if it is missing.
        var dll = Path.GetFullPath(typeof(PortalFixture).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .Single(a => a.Key == "PortalServer").Value!);
        // seed.json beside the DLL holds the server's starting data, such as the image bytes that
        // tests compare against.
        Seed = JsonNode.Parse(File.ReadAllText(Path.Combine(Path.GetDirectoryName(dll)!, "seed.json")))!;
        // Binding to port 0 lets the OS pick a free port. The listener is stopped right away so
        // the server can bind that port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Url = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/";
        listener.Stop();

        // Standard output is redirected so the startup log line can be watched.
        _server = new Process { StartInfo = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, UseShellExecute = false } };
        foreach (var arg in new[] { dll, "--urls", Url.TrimEnd('/'), "--DataDir", DataDir, "--TokenLifetimeSeconds", $"{TokenLifetimeSeconds}" })
            _server.StartInfo.ArgumentList.Add(arg);
        var listening = new TaskCompletionSource();
        // ASP.NET Core logs "Now listening on:" once the server accepts requests; TrySetResult
        // tolerates seeing the line more than once.
        _server.OutputDataReceived += (_, e) => { if (e.Data?.Contains("Now listening on:") == true) listening.TrySetResult(); };
        _server.Start();
        // Output events are raised only after asynchronous reading starts.
        _server.BeginOutputReadLine();
        // The constructor blocks for up to 60 s so no test runs before the server is ready.
        if (!listening.Task.Wait(TimeSpan.FromSeconds(60)))
            throw new TimeoutException("The portal replacement did not start.");
    }

    /// <summary>The portal services registered as MauiProgram registers them, and those a test adds.</summary>
    public ServiceProvider Services(ApiSettings? settings = null, Action<IServiceCollection>? more = null)
    {
        var services = new ServiceCollection();
        // With no settings given, the API targets this fixture's server.
        AddPortalServices(services, settings ?? new ApiSettings { BaseUrl = Url });
        more?.Invoke(services);
        return services.BuildServiceProvider();
    }

    public static void AddPortalServices(IServiceCollection services, ApiSettings settings)
    {
        // The ApiSettings instance is shared, so a test can read EffectiveBaseUrl after signing
        // in.
        services.AddSingleton(settings);
        services.AddSingleton(new LicenseSpringSettings());
        services.AddSingleton<ILicenseSpringService, LicenseSpringService>();
        services.AddSingleton<IEnvironmentApiService, EnvironmentApiService>();
        services.AddSingleton<IAuthenticationStateService, AuthenticationStateService>();
        services.AddSingleton<IQuestionImageService, QuestionImageService>();
        // Delegating handlers are transient because IHttpClientFactory builds a fresh handler
        // pipeline for each client.
        services.AddTransient<AuthenticationDelegatingHandler>();
        // The typed client reads its base address from the registered ApiSettings when it is
        // created, and sends each request through AuthenticationDelegatingHandler.
        services.AddHttpClient<IPortalApiService, PortalApiService>((provider, client) =>
            client.BaseAddress = new Uri(provider.GetRequiredService<ApiSettings>().BaseUrl))
            .AddHttpMessageHandler<AuthenticationDelegatingHandler>();
    }

    public void Dispose()
    {
        // Killing the whole process tree also stops any child processes the host started.
        _server.Kill(entireProcessTree: true);
        _server.Dispose();
    }
}

public class PortalSyncTests : IClassFixture<PortalFixture>, IDisposable
{
    /// <summary>
    /// The account seeded on the server; SignIn uses it by default.
    /// </summary>
    private const string Technicien = "technicien@foretboreale.qc.ca", Password = "Epinette2024!";
    private readonly PortalFixture _portal;
    /// <summary>
    /// A separate folder per test keeps templates and filled forms apart between tests.
    /// </summary>
    private readonly string _folder = Directory.CreateDirectory(Path.Combine(TestEnvironment.Root, Guid.NewGuid().ToString("N"))).FullName;
    private readonly FormTemplateRepository _templates;

    public PortalSyncTests(PortalFixture portal)
    {
        _portal = portal;
        _templates = new FormTemplateRepository(Path.Combine(_folder, "templates"));
        // Images downloaded by earlier tests would otherwise make the QuestionImageExists checks
        // pass without a download.
        if (Directory.Exists(DirectoryConst.QuestionImagesDirectory))
            Directory.Delete(DirectoryConst.QuestionImagesDirectory, true);
    }

    /// <summary>
    /// Puts network access back after the offline test.
    /// </summary>
    public void Dispose() => Connectivity.Current.NetworkAccess = NetworkAccess.Internet;

    /// <summary>
    /// Stores the credentials in AppSettings, then forces a refresh so the shared authentication
    /// service logs in with them. A failed login leaves the service disconnected rather than
    /// throwing.
    /// </summary>
    internal static async Task<IAuthenticationStateService> SignIn(IServiceProvider services, string username = Technicien, string password = Password)
    {
        await AppSettings.SetUsernameAsync(username);
        await AppSettings.SetPasswordAsync(password);
        var auth = services.GetRequiredService<IAuthenticationStateService>();
        await auth.RefreshAuthenticationStateAsync(forceRefresh: true);
        return auth;
    }

    /// <summary>
    /// The sync works on this test's folders. An optional API replaces the registered client, for
    /// example with the expiring proxy.
    /// </summary>
    private FormSyncService Sync(IServiceProvider services, IPortalApiService? api = null) => new(
        new FilledFormRepository(Path.Combine(_folder, "filled"), new FileOperationService(_templates)),
        api ?? services.GetRequiredService<IPortalApiService>(), _templates,
        services.GetRequiredService<IAuthenticationStateService>(), services.GetRequiredService<IQuestionImageService>());

    /// <summary>The portal client, with the user's token expiring just before the first export.</summary>
    public class ExpiringBeforeExport : DispatchProxy
    {
        /// <summary>
        /// The real client that every call is forwarded to.
        /// </summary>
        public IPortalApiService Api = null!;
        /// <summary>
        /// Ensures that only the first export call has its token changed.
        /// </summary>
        private bool _expired;

        protected override object? Invoke(MethodInfo? method, object?[]? args)
        {
            // On the first ExportForms call the passed User's token is overwritten in place, so
            // the export meets a rejected token and the sync must log in again. All other calls
            // pass through unchanged.
            if (method!.Name == nameof(IPortalApiService.ExportForms) && !_expired)
            {
                _expired = true;
                ((User)args![0]!).Token = "expired";
            }
            return method.Invoke(Api, args);
        }
    }

    /// <summary>
    /// The last line of the user's JSONL file is the form the server received most recently.
    /// </summary>
    private JsonNode LastHeldForm() => JsonNode.Parse(File.ReadLines(Path.Combine(_portal.DataDir, Technicien + ".jsonl")).Last())!;

    /// <summary>
    /// The question names of a JSON questions array, in order.
    /// </summary>
    private static string?[] Names(JsonNode? questions) => questions!.AsArray().Select(q => (string?)q!["name"]).ToArray();

    [Fact]
    public async Task Login_connects_a_good_account_and_refuses_a_wrong_password_or_a_disabled_account()
    {
        using var services = _portal.Services();
        var api = services.GetRequiredService<IPortalApiService>();

        var auth = await SignIn(services);
        Assert.True(auth.IsConnected);
        Assert.Equal(Technicien, auth.CurrentUser!.Username);
        // A successful login also persists the token in AppSettings.
        Assert.Equal(auth.CurrentUser.Token, await AppSettings.GetTokenAsync());
        Assert.Equal("Coopérative forestière Boréale", await api.GetClientName(auth.CurrentUser));

        // Failed logins still return a User, with the error text in Token instead of a token.
        Assert.Equal("Error logging in", (await api.GetUserByUsernameAndPasswordAsync(Technicien, "Sapin2019!"))!.Token);
        Assert.Equal("Error: Compte désactivé", (await api.GetUserByUsernameAndPasswordAsync("ancien@foretboreale.qc.ca", "Sapin2019!"))!.Token);
        // Signing in with a disabled account disconnects the service and clears CurrentUser.
        await SignIn(services, "ancien@foretboreale.qc.ca", "Sapin2019!");
        Assert.False(auth.IsConnected);
        Assert.Null(auth.CurrentUser);
        await AppSettings.SetTokenAsync(string.Empty);
        // With an empty stored token, the API reports not connected and leaves the token empty.
        Assert.False(await api.IsConnected());
        Assert.Equal(string.Empty, await AppSettings.GetTokenAsync());
    }

    [Fact]
    public async Task The_user_name_prefix_picks_the_portal_url()
    {
        // The production URL points at a path where nothing answers; the QA URL points at the
        // server.
        var settings = new ApiSettings { BaseUrl = _portal.Url + "production/", QAUrl = _portal.Url };
        using var services = _portal.Services(settings);

        // The "qa:" prefix selects QAUrl and is removed from the user name sent to the portal.
        var auth = await SignIn(services, "qa:" + Technicien);
        Assert.True(auth.IsConnected);
        Assert.Equal(Technicien, auth.CurrentUser!.Username);
        Assert.Equal(_portal.Url, settings.EffectiveBaseUrl);

        // Without the prefix the production URL is used again, so the login fails.
        await SignIn(services); // no prefix: the production URL, where no portal answers here
        Assert.False(auth.IsConnected);
    }

    [Fact]
    public async Task Import_gives_the_users_forms_with_their_collections()
    {
        using var services = _portal.Services();
        var auth = await SignIn(services);

        var forms = (await services.GetRequiredService<IPortalApiService>().ImportForms(auth.CurrentUser!))!;

        // The portal returns three forms in this order; the third is inactive.
        Assert.Equal(new[] { "inv-placette", "martelage-erabliere", "releve-chemin" }, forms.Select(f => f.Id));
        Assert.Equal(new[] { true, true, false }, forms.Select(f => f.IsActive));
        var arbres = forms[1].Questions.Single(q => q.Name == "arbres");
        Assert.Equal(new[] { "essence", "dhp" }, arbres.GetNestedQuestions().Select(q => q.Name));
        // The first nested question of the collection keeps its own choices, 4 of them.
        Assert.Equal(4, arbres.GetNestedQuestions()[0].Choices!.Count);

        // The primary handler is replaced by one that always returns two entries. The first has a
        // numeric id and no title.
        using var oneBroken = _portal.Services(more: s => s.AddHttpClient<IPortalApiService, PortalApiService>().ConfigurePrimaryHttpMessageHandler(() =>
            new LicenceTests.Registry(_ => new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("""[ { "id": 5 }, { "id": "a", "title": "A" } ]""") })));
        // The malformed entry is dropped while the valid one is still imported.
        Assert.Equal(new[] { "a" }, (await oneBroken.GetRequiredService<IPortalApiService>().ImportForms(new User()))!.Select(f => f.Id));
    }

    [Fact]
    public async Task A_question_image_is_downloaded_with_the_stored_token_when_the_user_has_none()
    {
        using var services = _portal.Services();
        await SignIn(services);
        var images = services.GetRequiredService<IQuestionImageService>();

        // A User with no token makes the service fall back to the token stored by SignIn.
        await images.DownloadQuestionImageAsync(new User(), 101);
        await images.DownloadQuestionImageAsync(new User(), 999);

        Assert.Equal(Convert.FromBase64String((string)_portal.Seed["images"]!["101"]!), File.ReadAllBytes(images.GetQuestionImagePath(101)));
        // An image id the server does not know leaves no file behind.
        Assert.False(images.QuestionImageExists(999));
    }

    [Fact]
    public async Task Export_sends_the_collection_instances_regrouped_and_the_portal_holds_them()
    {
        using var services = _portal.Services();
        var auth = await SignIn(services);
        var api = services.GetRequiredService<IPortalApiService>();
        var form = (await api.ImportForms(auth.CurrentUser!))!.Single(f => f.Id == "martelage-erabliere");
        var collections = new CollectionQuestionService();
        // Expanding turns the collection into flat member questions, and entering instance 1
        // places its members after "secteur".
        collections.ExpandCollectionQuestions(form);
        collections.EnterCollection(form, 1);
        form.Questions[0].Result = "S-12";
        form.Questions[1].Result = "Érable à sucre";
        form.Questions[2].Result = "34";
        // Repeating adds instance 2; index 3 is its first member, whose answer appears as the
        // second instance's essence below.
        collections.RepeatCollection(form, 2);
        form.Questions[3].Result = "Bouleau jaune";

        await api.ExportForms(auth.CurrentUser!, form);

        var held = LastHeldForm();
        Assert.Equal("Martelage en érablière", (string?)held["title"]);
        // On export the flat members are grouped back under their collection question, keeping the
        // template's top-level order.
        Assert.Equal(new[] { "secteur", "arbres", "tiges", "defaut" }, Names(held["questions"]));
        var arbres = held["questions"]![1]!;
        Assert.Equal("collection", (string?)arbres["type"]);
        Assert.Equal(new[] { "essence", "dhp" }, Names(arbres["questions"]));
        // A collection's result is an array of instances, each an array of answered questions.
        Assert.Equal(new[] { "Érable à sucre", "Bouleau jaune" }, arbres["result"]!.AsArray().Select(i => (string?)i![0]!["result"]));
        // The _collection extension keys used on the device are removed from the exported JSON.
        Assert.DoesNotContain("_collection", held.ToJsonString());
    }

    [Fact]
    public async Task Sync_imports_removes_inactive_templates_fetches_images_and_exports()
    {
        using var services = _portal.Services();
        var auth = await SignIn(services);
        // A local copy of the portal's inactive form, which the sync must delete.
        await _templates.ImportForms(new List<Form> { new() { Id = "releve-chemin", Title = "Relevé de chemin forestier (ancien)" } });
        var filled = Directory.CreateDirectory(Path.Combine(_folder, "filled")).FullName;
        File.WriteAllText(Path.Combine(filled, "EvnoNex_ID-P-1-TYPE-Placette-DATE-2024-05-01_09:00:00-UP-0.json"), "{ \"form\": "); // cut short; listed before P-7 where the folder lists it first
        // A complete filled form with the UP-0 suffix is the one the sync can export.
        File.WriteAllText(Path.Combine(filled, "EvnoNex_ID-P-7-TYPE-Placette-DATE-2024-06-01_14:30:00-UP-0.json"),
            """{ "form": { "title": "Inventaire de placette-échantillon", "questions": [ { "name": "no_placette", "type": "text", "result": "P-7" } ] } }""");

        var result = await Sync(services).SyncAsync(auth.CurrentUser!);

        // Counts: the two active forms imported, one filled form exported and the inactive
        // template deleted, with no error.
        Assert.Equal((2, 1, 1, ""), (result.ImportedCount, result.ExportedCount, result.DeletedFormsCount, result.ErrorMessage));
        Assert.Equal("2 form(s) imported and 1 exported  1 form template(s) deleted", result.Message);
        Assert.Equal(new[] { "Inventaire de placette-échantillon", "Martelage en érablière" }, _templates.GetFormTemplates().Select(f => f.Title));
        // The exported file is renamed from UP-0 to UP-1; the unreadable one is left as it was.
        Assert.Equal(new[] { "EvnoNex_ID-P-1-TYPE-Placette-DATE-2024-05-01_09:00:00-UP-0.json", "EvnoNex_ID-P-7-TYPE-Placette-DATE-2024-06-01_14:30:00-UP-1.json" },
            Directory.GetFiles(filled).Select(Path.GetFileName).Order());
        Assert.Equal("P-7", (string?)LastHeldForm()["questions"]![0]!["result"]);
        var image = services.GetRequiredService<IQuestionImageService>();
        // Image downloads run in the background after sync returns, so the test polls for up to 10
        // s.
        for (int i = 0; i < 100 && !image.QuestionImageExists(101); i++)
            await Task.Delay(100);
        Assert.True(image.QuestionImageExists(101));
        await Task.Delay(500); // the downloads run together: the inactive form's would have come by now
        Assert.False(image.QuestionImageExists(102));
    }

    [Fact]
    public async Task Sync_logs_in_again_when_the_token_has_expired_and_reports_a_refused_refresh()
    {
        using var services = _portal.Services();
        await AppSettings.SetUsernameAsync(Technicien);
        await AppSettings.SetPasswordAsync("wrong");
        // An expired token with a wrong stored password makes the re-login fail, and the sync
        // reports it.
        var refused = await Sync(services).SyncAsync(new User { Username = Technicien, Token = "expired" });
        Assert.Equal("Session expired", refused.ErrorMessage);

        var user = (await SignIn(services)).CurrentUser!;
        var expired = user.Token;
        // Waits past the server's token lifetime so the token is actually expired on the server.
        await Task.Delay(TimeSpan.FromSeconds(PortalFixture.TokenLifetimeSeconds + 0.5));
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(_folder, "filled")).FullName, "EvnoNex_ID-P-7-TYPE-Placette-DATE-2024-06-01_14:30:00-UP-0.json"),
            """{ "form": { "title": "Placette", "questions": [ { "name": "no_placette", "type": "text", "result": "P-7" } ] } }""");
        // The proxy wraps the real client so the token is expired exactly when the first export
        // runs.
        var api = DispatchProxy.Create<IPortalApiService, ExpiringBeforeExport>();
        ((ExpiringBeforeExport)api).Api = services.GetRequiredService<IPortalApiService>();

        var result = await Sync(services, api).SyncAsync(user);

        // The sync logged in again with the stored credentials and still imported both forms and
        // exported the filled one.
        Assert.Equal(("", 2, 1), (result.ErrorMessage, result.ImportedCount, result.ExportedCount));
        // The new token was written back into the same User object.
        Assert.NotEqual(expired, user.Token);
    }

    [Fact]
    public async Task Offline_sync_stops_and_monitoring_logs_in_when_the_internet_comes_back()
    {
        using var services = _portal.Services();
        // An empty user name means the first refresh has no credentials to log in with.
        await AppSettings.SetUsernameAsync(string.Empty);
        Connectivity.Current.NetworkAccess = NetworkAccess.None;

        // With no network the sync stops before any portal call and reports it.
        var offline = await Sync(services).SyncAsync(new User());
        Assert.Equal("Error: No internet connection", offline.Message);

        var auth = services.GetRequiredService<IAuthenticationStateService>();
        var changed = new SemaphoreSlim(0);
        // Each state change releases the semaphore once, so every WaitAsync waits for one further
        // change.
        auth.AuthenticationStateChanged += (_, _) => changed.Release();
        auth.StartMonitoring(); // first refresh: no credentials stored
        Assert.True(await changed.WaitAsync(TimeSpan.FromSeconds(30)));
        Assert.False(auth.IsConnected);

        await AppSettings.SetUsernameAsync(Technicien);
        await AppSettings.SetPasswordAsync(Password);
        // Restoring network access lets the monitoring log in with the credentials now stored.
        Connectivity.Current.NetworkAccess = NetworkAccess.Internet;
        Assert.True(await changed.WaitAsync(TimeSpan.FromSeconds(30)));
        Assert.True(auth.IsConnected);
    }
}

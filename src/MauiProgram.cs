/*
 * Sets up the MAUI application: it enables the toolkit and camera view, adds two fonts, and
 * registers services, repositories, view models and pages with the dependency injection container.
 * It then reads API and license settings from an embedded JSON resource and configures a typed
 * HTTP client. Finally it hooks process-wide exception logging and builds the app. Nothing here
 * creates the services. The container builds them later, so the HTTP client setup can rely on
 * ApiSettings only because every branch of the configuration block registers an instance of it.
 */
using Camera.MAUI;
using CommunityToolkit.Maui;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.ApplicationModel;
using EvnoNex.Models;
using EvnoNex.Resources.Constant;
using EvnoNex.Services;
using EvnoNex.Services.Interfaces;
using EvnoNex.ViewModels;
using EvnoNex.Views;
using EvnoNex.Views.SettingPages;
using System.Reflection;

namespace EvnoNex {
    public static class MauiProgram {
        /// <summary>
        /// Returns the built app. Registrations only describe how to create instances, and none of
        /// them can be resolved until Build runs at the end.
        /// </summary>
        public static MauiApp CreateMauiApp() {
            var builder = MauiApp.CreateBuilder();
            builder
                .UseMauiCommunityToolkit()
                .UseMauiApp<App>()
                .UseMauiCameraView()
                .ConfigureFonts(fonts =>
                {
                    fonts.AddFont("OpenSans-Regular.ttf", "OpenSansRegular");
                    fonts.AddFont("OpenSans-Semibold.ttf", "OpenSansSemibold");
                });



            builder.Services.AddTransient<IPermissionService, PermissionService>();
            builder.Services.AddTransient<ILocationService, LocationService>();
            builder.Services.AddTransient<IImageService, ImageService>();
            // This call runs immediately while the builder is being set up, unlike the surrounding
            // lines, which only record types for later resolution.
            EvnoNex.Helpers.ControlCustomizationHelper.RemoveEntryUnderlines();

            builder.Services.AddTransient<IFileOperationService, FileOperationService>();
            builder.Services.AddTransient<IQuestionValidationService, QuestionValidationService>();
            builder.Services.AddTransient<IQuestionResultService, QuestionResultService>();
            builder.Services.AddTransient<IFormNavigationService, FormNavigationService>();
            builder.Services.AddTransient<ISurveyStateService, SurveyStateService>();
            builder.Services.AddTransient<IQuestionViewService, QuestionViewService>();
            // As a singleton, every consumer shares one device settings instance, while the
            // transient services around it get a new instance on each resolution.
            builder.Services.AddSingleton<IDeviceSettingsService, DeviceSettingsService>();
            builder.Services.AddTransient<IQuestionFactory, QuestionFactory>();
            builder.Services.AddTransient<ICollectionQuestionService, CollectionQuestionService>();
            builder.Services.AddTransient<FormSyncService>();

            // Register License Service with DI
            builder.Services.AddTransient<ILicenseService, LicenseService>();

            // Register Authentication State Service (Singleton for app-wide auth state)
            builder.Services.AddSingleton<IAuthenticationStateService, AuthenticationStateService>();

            // Register LicenseSpring Service (Singleton for app-wide license management)
            builder.Services.AddSingleton<ILicenseSpringService, LicenseSpringService>();

            // Register Question Image Service (Singleton for image management)
            builder.Services.AddSingleton<IQuestionImageService, QuestionImageService>();

            // Register Application Database Service (Singleton for database management)
            builder.Services.AddSingleton<IIpsService>(
                new IpsService(DirectoryConst.IpsDatabasePath, DirectoryConst.IPS_DATABASE_ASSET_NAME));

            // Register Environmental API Service (Singleton to maintain cache across app)
            builder.Services.AddSingleton<IEnvironmentApiService, EnvironmentApiService>();

            // Register Repositories
            builder.Services.AddTransient<EvnoNex.Repositories.Interfaces.IFormTemplateRepository, EvnoNex.Repositories.FormTemplateRepository>();
            builder.Services.AddTransient<EvnoNex.Repositories.Interfaces.IFilledFormRepository, EvnoNex.Repositories.FilledFormRepository>();

            // Register ViewModels and Pages
            builder.Services.AddSingleton<MainPageViewModel>();
            // MainPage and its view model are singletons, so the same page instance is reused
            // wherever it is resolved, whereas the other pages are transient.
            builder.Services.AddSingleton<MainPage>();

            // Scoped view models give one instance per service scope, while the page paired with
            // each is transient and created anew on every resolution.
            builder.Services.AddScoped<SurveyViewModel>();
            builder.Services.AddTransient<SurveyPage>();

            builder.Services.AddScoped<SettingViewModel>();
            builder.Services.AddTransient<SettingPage>();

            builder.Services.AddScoped<EntriesViewModel>();
            builder.Services.AddTransient<EntriesPage>();

            builder.Services.AddScoped<EditFormViewModel>();
            builder.Services.AddTransient<EditFormPage>();

            builder.Services.AddScoped<EditAnswerViewModel>();
            builder.Services.AddTransient<EditAnswerPage>();

            builder.Services.AddScoped<LoginViewModel>();

            builder.Services.AddTransient<AndroidSettingsPage>();
            builder.Services.AddTransient<AboutPage>();
            builder.Services.AddScoped<LicensesViewModel>();
            builder.Services.AddTransient<LicensesPage>();
            builder.Services.AddScoped<LicenseDetailViewModel>();
            builder.Services.AddTransient<LicenseDetailPage>();
            builder.Services.AddScoped<SummaryViewModel>();
            builder.Services.AddTransient<SummaryPage>();
            builder.Services.AddScoped<LicenseSpringViewModel>();
            builder.Services.AddTransient<LicenseSpringPage>();

            // Register Configuration
            var assembly = typeof(MauiProgram).Assembly;
            // The stream is declared outside the try so the finally block can dispose it whether
            // loading succeeds or throws.
            Stream? stream = null;

            // Load configuration with error handling
            try {
                // The name must match the embedded resource's manifest name. A mismatch returns
                // null rather than throwing, which leads to the default settings below.
                stream = assembly.GetManifestResourceStream("EvnoNex.Properties.appsettings.json");

                if (stream == null) {
                    Console.WriteLine("Warning: appsettings.json not found, using default ApiSettings");
                }

                ApiSettings apiSettings;
                LicenseSpringSettings licenseSpringSettings;

                // A missing resource takes the else branch, so both settings objects are always
                // non-null from here on.
                if (stream != null) {
                    var configuration = new ConfigurationBuilder()
                        .AddJsonStream(stream)
                        .Build();

                    // Get returns null when the section is absent from the JSON, and the ??
                    // fallback then supplies a default-constructed object.
                    apiSettings = configuration.GetSection(nameof(ApiSettings)).Get<ApiSettings>()
                                  ?? new ApiSettings();
                    licenseSpringSettings = configuration.GetSection(nameof(LicenseSpringSettings)).Get<LicenseSpringSettings>()
                                           ?? new LicenseSpringSettings();
                } else {
                    apiSettings = new ApiSettings();
                    licenseSpringSettings = new LicenseSpringSettings();
                }

                // Validate LicenseSpring settings
                if (!licenseSpringSettings.IsValid()) {
                    // Invalid license settings only produce warnings, and they are still
                    // registered below, so the app starts but license calls depend on whatever
                    // values were read.
                    Console.WriteLine("WARNING: LicenseSpring credentials are not properly configured.");
                    Console.WriteLine("Please ensure appsettings.json contains valid LicenseSpringSettings.");
                    Console.WriteLine("See Documentation/SECURITY_CONFIGURATION.md for setup instructions.");
                }

                // These registered instances are what every consumer receives, including the HTTP
                // client setup further down.
                builder.Services.AddSingleton<ApiSettings>(apiSettings);
                builder.Services.AddSingleton<LicenseSpringSettings>(licenseSpringSettings);
            } catch (Exception ex) {
                // Any failure while reading or binding the JSON lands here, and defaults are
                // registered so both settings types can still be resolved.
                Console.WriteLine($"Error loading configuration: {ex.Message}");
                Console.WriteLine("WARNING: Using default (empty) LicenseSpring settings. License features will not work.");
                Console.WriteLine("See Documentation/SECURITY_CONFIGURATION.md for setup instructions.");
                builder.Services.AddSingleton<ApiSettings>(new ApiSettings());
                builder.Services.AddSingleton<LicenseSpringSettings>(new LicenseSpringSettings());
            } finally {
                // Disposing is fine at this point because the JSON provider has already read the
                // stream during Build.
                stream?.Dispose();
            }

            // AddHttpMessageHandler resolves the handler from the container each time it builds a
            // client pipeline, so the handler must be registered here or creating the client
            // fails.
            builder.Services.AddTransient<AuthenticationDelegatingHandler>();

            builder.Services
              .AddHttpClient<IPortalApiService, PortalApiService>((services, client) => {
                  // This lambda runs when a PortalApiService client is created, not now. new Uri
                  // throws if BaseUrl is null or not absolute, so bad settings surface on first
                  // resolution. A TimeoutSeconds of 30 gives a 30-second timeout.
                  var apiSettings = services.GetRequiredService<ApiSettings>();
                  client.BaseAddress = new Uri(apiSettings.BaseUrl);
                  client.Timeout = TimeSpan.FromSeconds(apiSettings.TimeoutSeconds);
              })
              .AddHttpMessageHandler<AuthenticationDelegatingHandler>();

            // Add global exception handlers
            AppDomain.CurrentDomain.UnhandledException += (sender, args) => {
                // ExceptionObject is typed as object, so only values that are Exception instances
                // are logged.
                if (args.ExceptionObject is Exception ex) {
                    // The file log is started on the thread pool without awaiting it. The process
                    // usually terminates after this event, so the write may not finish, while the
                    // console lines run synchronously.
                    try {
                        // Log to file
                        _ = Task.Run(async () => await Helpers.CrashLogger.LogExceptionAsync(ex, "AppDomain.UnhandledException").ConfigureAwait(false));

                        // Also log to console
                        Console.WriteLine($"FATAL UNHANDLED EXCEPTION: {ex.Message}");
                        Console.WriteLine($"Stack Trace: {ex.StackTrace}");
                    } catch {
                        // Silent fail if logging crashes
                    }
                }
            };

            // This event fires when a faulted task's exception was never awaited or read before
            // the task was collected.
            TaskScheduler.UnobservedTaskException += (sender, args) => {
                if (args.Exception != null) {
                    try {
                        // Log to file
                        _ = Task.Run(async () => await Helpers.CrashLogger.LogExceptionAsync(args.Exception, "TaskScheduler.UnobservedTaskException").ConfigureAwait(false));

                        // Also log to console
                        Console.WriteLine($"UNOBSERVED TASK EXCEPTION: {args.Exception.Message}");
                        Console.WriteLine($"Stack Trace: {args.Exception.StackTrace}");
                    } catch {
                        // This fallback runs only if scheduling the file log or the first console
                        // writes threw.
                        Console.WriteLine($"CRITICAL: Failed to log task exception: {args.Exception.Message}");
                    } finally {
                        // SetObserved runs in finally, so the exception is marked handled even
                        // when logging failed.
                        args.SetObserved();
                    }
                }
            };

            // The static version is filled from the platform's app info before Build, so it is
            // available as soon as the app starts.
            AppSettings.Version = AppInfo.Current.VersionString;

            // Build fixes the service collection, so any registrations after this point have no
            // effect.
            return builder.Build();
        }
    }
}

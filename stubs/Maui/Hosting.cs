// Stand-in for MAUI's app host (Microsoft.Maui.Hosting, Microsoft.Maui.Controls.Hosting): a builder holding the
// service collection; Build() gives the services, which Shell also uses to create its routed pages.
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls;

namespace Microsoft.Maui.Hosting
{
    public sealed class MauiApp
    {
        internal MauiApp(IServiceProvider services) => Services = services;

        public IServiceProvider Services { get; }

        public static MauiAppBuilder CreateBuilder(bool useDefaults = true) => new();
    }

    public sealed class MauiAppBuilder
    {
        internal MauiAppBuilder() { }

        public IServiceCollection Services { get; } = new ServiceCollection();

        public MauiApp Build()
        {
            var services = Services.BuildServiceProvider();
            Shell.Services = services;
            return new MauiApp(services);
        }
    }

    /// <summary>The app's fonts: registered and never used (nothing is drawn).</summary>
    public interface IFontCollection
    {
        IFontCollection AddFont(string filename, string? alias = null);
    }

    public static class FontsMauiAppBuilderExtensions
    {
        public static MauiAppBuilder ConfigureFonts(this MauiAppBuilder builder, Action<IFontCollection>? configureDelegate)
        {
            configureDelegate?.Invoke(new FontCollection());
            return builder;
        }

        sealed class FontCollection : IFontCollection
        {
            public IFontCollection AddFont(string filename, string? alias = null) => this;
        }
    }
}

namespace Microsoft.Maui.Controls.Hosting
{
    using Microsoft.Maui.Hosting;

    public static class AppHostBuilderExtensions
    {
        /// <summary>Registers the app; resolving it gives it a handler whose MauiContext holds the app's services.</summary>
        public static MauiAppBuilder UseMauiApp<TApp>(this MauiAppBuilder builder) where TApp : class, IApplication
        {
            builder.Services.AddSingleton(services =>
            {
                var app = ActivatorUtilities.CreateInstance<TApp>(services);
                if (app is Element element)
                    element.Handler = new AppHandler(new MauiContext(services));
                return app;
            });
            builder.Services.AddSingleton<IApplication>(services => services.GetRequiredService<TApp>());
            return builder;
        }

        sealed class AppHandler : IElementHandler
        {
            public AppHandler(IMauiContext context) => MauiContext = context;

            public IMauiContext? MauiContext { get; }
        }
    }
}

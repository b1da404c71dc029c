// Stand-in for MAUI Shell navigation (Microsoft.Maui.Controls): routes create their pages through the app's
// services, GoToAsync pushes, pops ("..") and switches tabs ("//route"), hands the query to IQueryAttributable
// pages and view models, and raises the pages' Appearing/Disappearing and Loaded/Unloaded. Nothing is drawn.
using System.Windows.Input;
using Microsoft.Extensions.DependencyInjection;

namespace Microsoft.Maui.Controls
{
    public static class Routing
    {
        static readonly Dictionary<string, Type> Routes = new();

        public static void RegisterRoute(string route, Type type) => Routes[route] = type;

        internal static Page Create(string route) => Routes.TryGetValue(route, out var type)
            ? Shell.CreatePage(type)
            : throw new ArgumentException($"No route is registered for '{route}'.");
    }

    public interface IQueryAttributable
    {
        void ApplyQueryAttributes(IDictionary<string, object> query);
    }

    public class ShellNavigationState
    {
        public ShellNavigationState(string location) => Location = new Uri(location, UriKind.RelativeOrAbsolute);

        public Uri Location { get; }

        public static implicit operator ShellNavigationState(string location) => new(location);
    }

    public class ShellNavigatedEventArgs : EventArgs
    {
        public ShellNavigatedEventArgs(ShellNavigationState previous, ShellNavigationState current)
        {
            Previous = previous;
            Current = current;
        }

        public ShellNavigationState Previous { get; }
        public ShellNavigationState Current { get; }
    }

    public class BackButtonBehavior : BindableObject
    {
        public static readonly BindableProperty CommandProperty = BindableProperty.Create(nameof(Command), typeof(ICommand), typeof(BackButtonBehavior));

        public ICommand? Command
        {
            get => (ICommand?)GetValue(CommandProperty);
            set => SetValue(CommandProperty, value);
        }
    }

    public class BaseShellItem : Element
    {
        public string Title { get; set; } = string.Empty;
    }

    public class ShellContent : BaseShellItem
    {
        string? _route;

        /// <summary>The route; by default the name of the page type its template creates.</summary>
        public string Route
        {
            get => _route ?? ContentTemplate?.Type?.Name ?? string.Empty;
            set => _route = value;
        }

        public DataTemplate? ContentTemplate { get; set; }

        /// <summary>The page, created from the template the first time the tab is shown.</summary>
        internal Page Page => _page ??= ContentTemplate?.Type is { } type ? Shell.CreatePage(type) : (Page)ContentTemplate!.CreateContent()!;

        Page? _page;
    }

    [ContentProperty(nameof(Items))]
    public class ShellSection : BaseShellItem
    {
        public IList<ShellContent> Items { get; } = new List<ShellContent>();
    }

    public class Tab : ShellSection { }

    [ContentProperty(nameof(Items))]
    public class ShellItem : BaseShellItem
    {
        public IList<ShellSection> Items { get; } = new List<ShellSection>();
    }

    public class TabBar : ShellItem { }

    [ContentProperty(nameof(Items))]
    public class Shell : Page
    {
        /// <summary>
        /// These attached values are only stored and read back in this stub; nothing is drawn, so
        /// setting them hides no tab bar or navigation bar as it does in MAUI.
        /// </summary>
        static readonly BindableProperty TabBarIsVisibleProperty = BindableProperty.Create("TabBarIsVisible", typeof(bool), typeof(Shell), true);
        static readonly BindableProperty NavBarIsVisibleProperty = BindableProperty.Create("NavBarIsVisible", typeof(bool), typeof(Shell), true);
        static readonly BindableProperty BackButtonBehaviorProperty = BindableProperty.Create("BackButtonBehavior", typeof(BackButtonBehavior), typeof(Shell));

        readonly List<(string Route, Page Page)> _stack = new();
        readonly HashSet<Page> _loaded = new();
        ShellContent? _content;
        Page? _shown;

        /// <summary>
        /// Current is the most recently constructed Shell in this stub, unlike MAUI, where
        /// Shell.Current is taken from the application's window.
        /// </summary>
        public Shell() => Current = this;

        public static Shell Current { get; private set; } = null!;

        /// <summary>The services routed pages are created from; MauiAppBuilder.Build sets it (a test may set its own).</summary>
        public static IServiceProvider? Services { get; set; }

        public event EventHandler<ShellNavigatedEventArgs>? Navigated;

        public IList<ShellItem> Items { get; } = new List<ShellItem>();

        /// <summary>
        /// Computed from the current tab content and read-only in this stub, unlike MAUI, where
        /// CurrentItem can also be set to switch items.
        /// </summary>
        public ShellItem? CurrentItem => Items.FirstOrDefault(i => i.Items.Any(s => Content is { } c && s.Items.Contains(c)));

        /// <summary>The page on top: the last one pushed, or the current tab's page.</summary>
        public Page? CurrentPage => _stack.Count > 0 ? _stack[^1].Page : Content?.Page;

        public ShellNavigationState CurrentState =>
            new("//" + string.Join("/", _stack.Select(s => s.Route).Prepend(Content?.Route ?? string.Empty)));

        ShellContent? Content => _content ??= Items.SelectMany(i => i.Items).SelectMany(s => s.Items).FirstOrDefault();

        public static void SetTabBarIsVisible(BindableObject obj, bool value) => obj.SetValue(TabBarIsVisibleProperty, value);
        public static bool GetTabBarIsVisible(BindableObject obj) => (bool)obj.GetValue(TabBarIsVisibleProperty)!;
        public static void SetNavBarIsVisible(BindableObject obj, bool value) => obj.SetValue(NavBarIsVisibleProperty, value);
        public static bool GetNavBarIsVisible(BindableObject obj) => (bool)obj.GetValue(NavBarIsVisibleProperty)!;
        public static void SetBackButtonBehavior(BindableObject obj, BackButtonBehavior behavior) => obj.SetValue(BackButtonBehaviorProperty, behavior);
        public static BackButtonBehavior? GetBackButtonBehavior(BindableObject obj) => (BackButtonBehavior?)obj.GetValue(BackButtonBehaviorProperty);

        /// <summary>
        /// Navigates: "route" pushes the routed page, ".." pops, "//route" switches to the tab whose content has that
        /// route; "?key=value" and <paramref name="parameters"/> go to the page shown (and its view model).
        /// </summary>
        public Task GoToAsync(ShellNavigationState state, IDictionary<string, object>? parameters = null)
        {
            var previous = CurrentState;
            var text = state.Location.OriginalString;
            var query = new Dictionary<string, object>();
            if (text.IndexOf('?') is var mark and >= 0)
            {
                foreach (var pair in text[(mark + 1)..].Split('&', StringSplitOptions.RemoveEmptyEntries))
                {
                    var parts = pair.Split('=', 2);
                    query[Uri.UnescapeDataString(parts[0])] = Uri.UnescapeDataString(parts.ElementAtOrDefault(1) ?? string.Empty);
                }
                text = text[..mark];
            }
            foreach (var (key, value) in parameters ?? new Dictionary<string, object>())
                query[key] = value;

            var segments = text.Split('/', StringSplitOptions.RemoveEmptyEntries).ToList();
            if (text.StartsWith("//"))
            {
                _content = Items.SelectMany(i => i.Items).SelectMany(s => s.Items).FirstOrDefault(c => c.Route == segments[0])
                           ?? throw new ArgumentException($"No tab has the route '{segments[0]}'.");
                while (_stack.Count > 0)
                    Pop();
                segments.RemoveAt(0);
            }
            var pushed = false;
            foreach (var segment in segments)
            {
                if (segment == "..")
                    Pop();
                else
                    _stack.Add((segment, Routing.Create(segment)));
                pushed = segment != "..";
            }

            var page = CurrentPage;
            if (page != null && (pushed || query.Count > 0))
            {
                // Only IQueryAttributable receives the query in this stub; properties marked with
                // QueryPropertyAttribute, which MAUI also fills from the query, are left unset
                // here.
                if (page is IQueryAttributable attributable)
                    attributable.ApplyQueryAttributes(new Dictionary<string, object>(query));
                if (page.BindingContext is IQueryAttributable model && !ReferenceEquals(model, page))
                    model.ApplyQueryAttributes(new Dictionary<string, object>(query));
            }
            ShowCurrentPage();
            Navigated?.Invoke(this, new ShellNavigatedEventArgs(previous, CurrentState));
            // The returned task is already complete: in this stub the pages are pushed or popped,
            // the query is delivered and Navigated is raised before GoToAsync returns, unlike
            // MAUI, where the task can finish later, after the platform's navigation.
            return Task.CompletedTask;
        }

        /// <summary>The Shell appearing (its window opening) shows its current page.</summary>
        protected override void OnAppearing() => ShowCurrentPage();

        internal static Page CreatePage(Type type) => (Page)(Services is { } services
            ? ActivatorUtilities.GetServiceOrCreateInstance(services, type)
            : Activator.CreateInstance(type)!);

        void Pop()
        {
            if (_stack.Count == 0)
                throw new InvalidOperationException("There is no page to go back from.");
            var page = _stack[^1].Page;
            _stack.RemoveAt(_stack.Count - 1);
            if (page == _shown)
            {
                page.SendDisappearing();
                _shown = null;
            }
            if (_loaded.Remove(page))
                page.SendUnloaded();
        }

        void ShowCurrentPage()
        {
            var page = CurrentPage;
            if (page == _shown)
                return;
            _shown?.SendDisappearing();
            _shown = page;
            page?.SendAppearing();
            if (page != null && _loaded.Add(page))
                page.SendLoaded();
        }
    }
}

// Stand-in for MAUI's element tree (Microsoft.Maui.Controls): parents, children and the application's resources.
using System.Collections.ObjectModel;

namespace Microsoft.Maui
{
    /// <summary>
    /// Builds the MAUI element tree for tests. Joining a parent through AddLogicalChild, a layout's
    /// ElementCollection or ReplaceLogicalChild sets Parent and passes down the binding context,
    /// and SendStart does what the platform does at start. Setting Handler only calls
    /// OnHandlerChanged, without the OnHandlerChanging step and the HandlerChanging and
    /// HandlerChanged events that MAUI's Element raises.
    /// </summary>
    public interface IView { }

    public interface IVisualTreeElement
    {
        IReadOnlyList<IVisualTreeElement> GetVisualChildren();
    }

    public static class VisualTreeElementExtensions
    {
        public static IReadOnlyList<IVisualTreeElement> GetVisualTreeDescendants(this IVisualTreeElement element)
        {
            var all = new List<IVisualTreeElement> { element };
            foreach (var child in element.GetVisualChildren())
                all.AddRange(child.GetVisualTreeDescendants());
            return all;
        }
    }
}

namespace Microsoft.Maui.Controls
{
    public class Element : BindableObject, IVisualTreeElement
    {
        readonly List<Element> _logicalChildren = new();

        IElementHandler? _handler;

        public Element? Parent { get; set; }

        /// <summary>The platform's handler; a test sets it (or sets it back to null) to raise OnHandlerChanged.</summary>
        public IElementHandler? Handler
        {
            get => _handler;
            set
            {
                _handler = value;
                OnHandlerChanged();
            }
        }

        public string? StyleId { get; set; }

        /// <summary>The x:Name names of the XAML this element is the root of.</summary>
        internal Dictionary<string, object>? NameScope { get; set; }

        public IReadOnlyList<IVisualTreeElement> GetVisualChildren() => _logicalChildren;

        protected internal void AddLogicalChild(Element child)
        {
            child.Parent = this;
            _logicalChildren.Add(child);
            child.SetInheritedBindingContext(BindingContext);
        }

        /// <summary>Sets a single-child property such as Content: the old child leaves, the new one joins.</summary>
        protected void ReplaceLogicalChild<T>(ref T? field, T? value) where T : Element
        {
            if (field != null)
                RemoveLogicalChild(field);
            field = value;
            if (value != null)
                AddLogicalChild(value);
        }

        protected internal void RemoveLogicalChild(Element child)
        {
            if (_logicalChildren.Remove(child))
                child.Parent = null;
        }

        protected virtual void OnHandlerChanged() { }

        protected override void OnBindingContextChanged()
        {
            foreach (var child in _logicalChildren)
                child.SetInheritedBindingContext(BindingContext);
            base.OnBindingContextChanged();
        }
    }

    /// <summary>The children of a layout: adding one makes this element its parent.</summary>
    public class ElementCollection<T> : Collection<T> where T : class
    {
        readonly Element _owner;

        public ElementCollection(Element owner) => _owner = owner;

        protected override void InsertItem(int index, T item)
        {
            base.InsertItem(index, item);
            if (item is Element element)
                _owner.AddLogicalChild(element);
        }

        protected override void RemoveItem(int index)
        {
            if (this[index] is Element element)
                _owner.RemoveLogicalChild(element);
            base.RemoveItem(index);
        }

        protected override void ClearItems()
        {
            foreach (var element in this.OfType<Element>())
                _owner.RemoveLogicalChild(element);
            base.ClearItems();
        }
    }

    public class ResourceDictionary : Dictionary<string, object>
    {
        public ICollection<ResourceDictionary> MergedDictionaries { get; } = new List<ResourceDictionary>();

        public new object this[string key]
        {
            get => TryGetValue(key, out var value) ? value : throw new KeyNotFoundException($"The resource '{key}' is not present in the dictionary.");
            set => base[key] = value;
        }

        public new bool TryGetValue(string key, out object value)
        {
            if (base.TryGetValue(key, out value!))
                return true;
            foreach (var merged in MergedDictionaries.Reverse())
                if (merged.TryGetValue(key, out value))
                    return true;
            return false;
        }
    }

    public class Application : Element, IApplication
    {
        public Application() => Current = this;

        public static Application? Current { get; set; }

        public ResourceDictionary Resources { get; set; } = new();

        public IList<Window> Windows { get; } = new List<Window>();

        /// <summary>The page of the app's window (set when the app starts).</summary>
        public Page? MainPage { get; set; }

        /// <summary>What the platform does when the app starts: creates the window, calls OnStart, shows the page.</summary>
        public Window SendStart(IActivationState? activationState = null)
        {
            var window = CreateWindow(activationState);
            Windows.Add(window);
            MainPage = window.Page;
            OnStart();
            MainPage?.SendAppearing();
            return window;
        }

        protected virtual Window CreateWindow(IActivationState? activationState) =>
            new(MainPage ?? throw new InvalidOperationException("Set MainPage or override CreateWindow."));

        protected virtual void OnStart() { }
    }

    public class Window : Element
    {
        public Window() { }

        public Window(Page page) => Page = page;

        public Page? Page { get; set; }

        public string? Title { get; set; }
    }
}

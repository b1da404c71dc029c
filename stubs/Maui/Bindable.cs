// Stand-in for MAUI's bindable object model (Microsoft.Maui.Controls): values are stored per property,
// BindingContext flows from parent to child, bindings are recorded and not evaluated.
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Microsoft.Maui.Controls
{
    public enum BindingMode { Default, TwoWay, OneWay, OneWayToSource, OneTime }

    public sealed class BindableProperty
    {
        public delegate void BindingPropertyChangedDelegate(BindableObject bindable, object? oldValue, object? newValue);

        BindableProperty(string propertyName, Type returnType, object? defaultValue, BindingPropertyChangedDelegate? propertyChanged)
        {
            PropertyName = propertyName;
            ReturnType = returnType;
            DefaultValue = defaultValue;
            PropertyChangedCallback = propertyChanged;
        }

        public string PropertyName { get; }
        public Type ReturnType { get; }
        public object? DefaultValue { get; }
        internal BindingPropertyChangedDelegate? PropertyChangedCallback { get; }

        /// <summary>
        /// The default binding mode and validateValue are ignored here, while MAUI keeps the mode
        /// and throws an ArgumentException when validateValue rejects a value.
        /// </summary>
        public static BindableProperty Create(string propertyName, Type returnType, Type declaringType, object? defaultValue = null,
            BindingMode defaultBindingMode = BindingMode.OneWay, object? validateValue = null,
            BindingPropertyChangedDelegate? propertyChanged = null) =>
            new(propertyName, returnType, defaultValue ?? (returnType.IsValueType ? Activator.CreateInstance(returnType) : null), propertyChanged);
    }

    public abstract class BindingBase
    {
        public BindingMode Mode { get; set; }
        public string? StringFormat { get; set; }
    }

    public class Binding : BindingBase
    {
        public Binding(string path = ".", BindingMode mode = BindingMode.Default, IValueConverter? converter = null,
            object? converterParameter = null, string? stringFormat = null, object? source = null)
        {
            Path = path;
            Mode = mode;
            Converter = converter;
            ConverterParameter = converterParameter;
            StringFormat = stringFormat;
            Source = source;
        }

        public string Path { get; set; }
        public IValueConverter? Converter { get; set; }
        public object? ConverterParameter { get; set; }
        public object? Source { get; set; }
    }

    public class BindableObject : INotifyPropertyChanged
    {
        readonly Dictionary<BindableProperty, object?> _values = new();
        bool _bindingContextSet;

        public static readonly BindableProperty BindingContextProperty =
            BindableProperty.Create(nameof(BindingContext), typeof(object), typeof(BindableObject));

        public event PropertyChangedEventHandler? PropertyChanged;
        public event EventHandler? BindingContextChanged;

        /// <summary>The main-thread dispatcher; there is one thread here, so work runs inline.</summary>
        public Dispatching.IDispatcher Dispatcher => Dispatching.InlineDispatcher.Instance;

        /// <summary>The bindings set on this object by property name, recorded and never evaluated.</summary>
        public Dictionary<string, BindingBase> Bindings { get; } = new();

        public object? BindingContext
        {
            get => GetValue(BindingContextProperty);
            set
            {
                _bindingContextSet = true;
                SetValue(BindingContextProperty, value);
            }
        }

        public object? GetValue(BindableProperty property) =>
            _values.TryGetValue(property, out var value) ? value : property.DefaultValue;

        public void SetValue(BindableProperty property, object? value)
        {
            var old = GetValue(property);
            _values[property] = value;
            if (Equals(old, value))
                return;
            property.PropertyChangedCallback?.Invoke(this, old, value);
            if (property == BindingContextProperty)
                OnBindingContextChanged();
            OnPropertyChanged(property.PropertyName);
        }

        public void SetBinding(BindableProperty targetProperty, BindingBase binding) => Bindings[targetProperty.PropertyName] = binding;

        /// <summary>Gives a child its parent's context unless the child has its own.</summary>
        internal void SetInheritedBindingContext(object? context)
        {
            if (!_bindingContextSet)
                SetValue(BindingContextProperty, context);
        }

        protected virtual void OnBindingContextChanged() => BindingContextChanged?.Invoke(this, EventArgs.Empty);

        protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    public static class BindableObjectExtensions
    {
        public static void SetBinding(this BindableObject self, BindableProperty targetProperty, string path,
            BindingMode mode = BindingMode.Default, IValueConverter? converter = null, string? stringFormat = null) =>
            self.SetBinding(targetProperty, new Binding(path, mode, converter, stringFormat: stringFormat));

        /// <summary>Records the two colours as an app-theme binding, as XAML's {AppThemeBinding} is recorded.</summary>
        public static void SetAppThemeColor(this BindableObject self, BindableProperty targetProperty, Microsoft.Maui.Graphics.Color light, Microsoft.Maui.Graphics.Color dark) =>
            self.SetBinding(targetProperty, new AppThemeBinding { Light = light, Dark = dark });
    }

    public interface IValueConverter
    {
        object? Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture);
        object? ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture);
    }
}

namespace Microsoft.Maui.Dispatching
{
    public interface IDispatcher
    {
        bool Dispatch(Action action);
        bool DispatchDelayed(TimeSpan delay, Action action);
    }

    /// <summary>Runs the work at once on the calling thread (a delay is not waited for).</summary>
    internal sealed class InlineDispatcher : IDispatcher
    {
        public static readonly InlineDispatcher Instance = new();

        public bool Dispatch(Action action)
        {
            // MAUI queues the action to the UI thread and returns at once; here the action has
            // finished, and any exception from it has reached the caller, before Dispatch returns.
            action();
            return true;
        }

        public bool DispatchDelayed(TimeSpan delay, Action action) => Dispatch(action);
    }
}

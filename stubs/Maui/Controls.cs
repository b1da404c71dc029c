// Stand-in for MAUI's controls (Microsoft.Maui.Controls): properties store values, and setting the value a
// user changes raises the event the user's action raises, so a test acts as the user does. Nothing is drawn.
namespace Microsoft.Maui.Controls
{
    public class VisualElement : Element
    {
        public bool IsVisible { get; set; } = true;
        public bool IsEnabled { get; set; } = true;
        public ResourceDictionary Resources { get; set; } = new();
    }

    public class View : VisualElement, IView
    {
    }

    public abstract class Layout : View
    {
        protected Layout() => Children = new ElementCollection<IView>(this);

        public IList<IView> Children { get; }

        public void Add(IView child) => Children.Add(child);
    }

    public class StackLayout : Layout { }

    public class HorizontalStackLayout : StackLayout { }

    public class VerticalStackLayout : StackLayout { }

    public class ContentView : View
    {
        View? _content;

        public View? Content
        {
            get => _content;
            set
            {
                if (_content != null)
                    RemoveLogicalChild(_content);
                _content = value;
                if (value != null)
                    AddLogicalChild(value);
            }
        }
    }

    public class Page : VisualElement
    {
        public string? Title { get; set; }

        /// <summary>The last alert shown, as (title, message).</summary>
        public (string Title, string Message)? LastAlert { get; private set; }

        /// <summary>What the next alert with two buttons answers; a test sets it beforehand.</summary>
        public bool AlertAnswer { get; set; } = true;

        public Task DisplayAlert(string title, string message, string cancel)
        {
            LastAlert = (title, message);
            return Task.CompletedTask;
        }

        public Task<bool> DisplayAlert(string title, string message, string accept, string cancel)
        {
            LastAlert = (title, message);
            return Task.FromResult(AlertAnswer);
        }
    }

    public class ContentPage : Page
    {
        View? _content;

        public View? Content
        {
            get => _content;
            set
            {
                if (_content != null)
                    RemoveLogicalChild(_content);
                _content = value;
                if (value != null)
                    AddLogicalChild(value);
            }
        }
    }

    public class Label : View
    {
        public string? Text { get; set; }
    }

    public class TextChangedEventArgs : EventArgs
    {
        public TextChangedEventArgs(string? oldTextValue, string? newTextValue)
        {
            OldTextValue = oldTextValue;
            NewTextValue = newTextValue;
        }

        public string? OldTextValue { get; }
        public string? NewTextValue { get; }
    }

    public class InputView : View
    {
        public static readonly BindableProperty TextProperty = BindableProperty.Create(nameof(Text), typeof(string), typeof(InputView),
            propertyChanged: (b, o, n) => ((InputView)b).TextChanged?.Invoke(b, new TextChangedEventArgs((string?)o, (string?)n)));

        public event EventHandler<TextChangedEventArgs>? TextChanged;

        public string? Text
        {
            get => (string?)GetValue(TextProperty);
            set => SetValue(TextProperty, value);
        }

        public string? Placeholder { get; set; }
    }

    public class Entry : InputView { }

    public class Editor : InputView { }

    public class CheckedChangedEventArgs : EventArgs
    {
        public CheckedChangedEventArgs(bool value) => Value = value;

        public bool Value { get; }
    }

    public class CheckBox : View
    {
        public static readonly BindableProperty IsCheckedProperty = BindableProperty.Create(nameof(IsChecked), typeof(bool), typeof(CheckBox),
            propertyChanged: (b, o, n) => ((CheckBox)b).CheckedChanged?.Invoke(b, new CheckedChangedEventArgs((bool)n!)));

        public event EventHandler<CheckedChangedEventArgs>? CheckedChanged;

        public bool IsChecked
        {
            get => (bool)GetValue(IsCheckedProperty)!;
            set => SetValue(IsCheckedProperty, value);
        }
    }

    public class RadioButton : View
    {
        public static readonly BindableProperty IsCheckedProperty = BindableProperty.Create(nameof(IsChecked), typeof(bool), typeof(RadioButton),
            propertyChanged: (b, o, n) => ((RadioButton)b).CheckedChanged?.Invoke(b, new CheckedChangedEventArgs((bool)n!)));

        public event EventHandler<CheckedChangedEventArgs>? CheckedChanged;

        public object? Content { get; set; }

        public string? GroupName { get; set; }

        public bool IsChecked
        {
            get => (bool)GetValue(IsCheckedProperty)!;
            set => SetValue(IsCheckedProperty, value);
        }
    }

    public class ValueChangedEventArgs : EventArgs
    {
        public ValueChangedEventArgs(double oldValue, double newValue)
        {
            OldValue = oldValue;
            NewValue = newValue;
        }

        public double OldValue { get; }
        public double NewValue { get; }
    }

    public class Slider : View
    {
        public static readonly BindableProperty ValueProperty = BindableProperty.Create(nameof(Value), typeof(double), typeof(Slider),
            propertyChanged: (b, o, n) => ((Slider)b).ValueChanged?.Invoke(b, new ValueChangedEventArgs((double)o!, (double)n!)));

        public event EventHandler<ValueChangedEventArgs>? ValueChanged;

        public double Minimum { get; set; }
        public double Maximum { get; set; } = 1;

        public double Value
        {
            get => (double)GetValue(ValueProperty)!;
            set => SetValue(ValueProperty, Math.Clamp(value, Minimum, Maximum));
        }
    }

    public class DateChangedEventArgs : EventArgs
    {
        public DateChangedEventArgs(DateTime oldDate, DateTime newDate)
        {
            OldDate = oldDate;
            NewDate = newDate;
        }

        public DateTime OldDate { get; }
        public DateTime NewDate { get; }
    }

    public class DatePicker : View
    {
        public static readonly BindableProperty DateProperty = BindableProperty.Create(nameof(Date), typeof(DateTime), typeof(DatePicker),
            propertyChanged: (b, o, n) => ((DatePicker)b).DateSelected?.Invoke(b, new DateChangedEventArgs((DateTime)o!, (DateTime)n!)));

        public event EventHandler<DateChangedEventArgs>? DateSelected;

        public DateTime Date
        {
            get => (DateTime)GetValue(DateProperty)!;
            set => SetValue(DateProperty, value);
        }
    }

    public class CollectionView : View
    {
        public System.Collections.IEnumerable? ItemsSource { get; set; }
        public DataTemplate? ItemTemplate { get; set; }
    }

    public abstract class ImageSource
    {
        public static ImageSource FromFile(string file) => new FileImageSource { File = file };
    }

    public sealed class FileImageSource : ImageSource
    {
        public string File { get; set; } = string.Empty;
    }

    public class DataTemplate
    {
        public DataTemplate() { }

        public DataTemplate(Func<object> loadTemplate) => LoadTemplate = loadTemplate;

        public Func<object>? LoadTemplate { get; set; }

        public object? CreateContent() => LoadTemplate?.Invoke();
    }

    public abstract class DataTemplateSelector : DataTemplate
    {
        public DataTemplate SelectTemplate(object item, BindableObject container) => OnSelectTemplate(item, container);

        protected abstract DataTemplate OnSelectTemplate(object item, BindableObject container);
    }
}

namespace Microsoft.Maui.Controls.Shapes
{
    public class RoundRectangle : BindableObject
    {
        public CornerRadius CornerRadius { get; set; }
    }
}

namespace Microsoft.Maui
{
    public readonly record struct CornerRadius(double TopLeft, double TopRight, double BottomLeft, double BottomRight)
    {
        public CornerRadius(double uniformRadius) : this(uniformRadius, uniformRadius, uniformRadius, uniformRadius) { }
    }
}

// Stand-in for MAUI's controls (Microsoft.Maui.Controls): properties store values, and setting the value a
// user changes raises the event the user's action raises, so a test acts as the user does. Nothing is drawn.
using Microsoft.Maui.Graphics;

namespace Microsoft.Maui.Controls
{
    public class VisualElement : Element
    {
        public bool IsVisible { get; set; } = true;
        public bool IsEnabled { get; set; } = true;
        public ResourceDictionary Resources { get; set; } = new();
        public Style? Style { get; set; }
        public IList<TriggerBase> Triggers { get; } = new List<TriggerBase>();
    }

    public class View : VisualElement, IView
    {
    }

    [ContentProperty(nameof(Children))]
    public abstract class Layout : View
    {
        protected Layout() => Children = new ElementCollection<IView>(this);

        public IList<IView> Children { get; }

        public void Add(IView child) => Children.Add(child);
    }

    public class StackLayout : Layout { }

    public class HorizontalStackLayout : StackLayout { }

    public class VerticalStackLayout : StackLayout { }

    [ContentProperty(nameof(Content))]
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

    [ContentProperty(nameof(Content))]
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

        public DataTemplate(Type type) : this(() => Activator.CreateInstance(type)!) => Type = type;

        /// <summary>The page or view type a {DataTemplate local:Type} creates.</summary>
        public Type? Type { get; }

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

namespace Microsoft.Maui.Controls
{
    public class Button : View
    {
        public event EventHandler? Clicked;

        public string? Text { get; set; }
        public ImageSource? ImageSource { get; set; }
        public Color? BackgroundColor { get; set; }
        public System.Windows.Input.ICommand? Command { get; set; }
        public object? CommandParameter { get; set; }

        /// <summary>What a tap does: raises Clicked, then runs the command.</summary>
        public void SendClicked()
        {
            Clicked?.Invoke(this, EventArgs.Empty);
            if (Command?.CanExecute(CommandParameter) == true)
                Command.Execute(CommandParameter);
        }
    }

    [ContentProperty(nameof(Content))]
    public class Border : View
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

    [ContentProperty(nameof(Content))]
    public class ScrollView : View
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

    public class Image : View
    {
        public ImageSource? Source { get; set; }
    }

    public class RowDefinition
    {
        public string? Height { get; set; }
    }

    public class ColumnDefinition
    {
        public string? Width { get; set; }
    }

    public class RowDefinitionCollection : List<RowDefinition>
    {
        public static RowDefinitionCollection Parse(string text)
        {
            var rows = new RowDefinitionCollection();
            rows.AddRange(text.Split(',').Select(h => new RowDefinition { Height = h.Trim() }));
            return rows;
        }
    }

    public class ColumnDefinitionCollection : List<ColumnDefinition>
    {
        public static ColumnDefinitionCollection Parse(string text)
        {
            var columns = new ColumnDefinitionCollection();
            columns.AddRange(text.Split(',').Select(w => new ColumnDefinition { Width = w.Trim() }));
            return columns;
        }
    }

    public class Grid : Layout
    {
        static readonly BindableProperty RowProperty = BindableProperty.Create("Row", typeof(int), typeof(Grid));
        static readonly BindableProperty ColumnProperty = BindableProperty.Create("Column", typeof(int), typeof(Grid));

        public RowDefinitionCollection RowDefinitions { get; set; } = new();
        public ColumnDefinitionCollection ColumnDefinitions { get; set; } = new();

        public static void SetRow(BindableObject bindable, int value) => bindable.SetValue(RowProperty, value);
        public static int GetRow(BindableObject bindable) => (int)bindable.GetValue(RowProperty)!;
        public static void SetColumn(BindableObject bindable, int value) => bindable.SetValue(ColumnProperty, value);
        public static int GetColumn(BindableObject bindable) => (int)bindable.GetValue(ColumnProperty)!;
    }
}

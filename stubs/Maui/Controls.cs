// Stand-in for MAUI's controls (Microsoft.Maui.Controls): properties store values, and setting the value a
// user changes raises the event the user's action raises, so a test acts as the user does. Nothing is drawn.
using Microsoft.Maui.Graphics;

namespace Microsoft.Maui.Controls
{
    public class VisualElement : Element
    {
        public static readonly BindableProperty IsVisibleProperty = BindableProperty.Create(nameof(IsVisible), typeof(bool), typeof(VisualElement), true);
        public static readonly BindableProperty IsEnabledProperty = BindableProperty.Create(nameof(IsEnabled), typeof(bool), typeof(VisualElement), true);
        public static readonly BindableProperty BackgroundColorProperty = BindableProperty.Create(nameof(BackgroundColor), typeof(Color), typeof(VisualElement));

        public event EventHandler? Loaded;
        public event EventHandler? Unloaded;

        public bool IsVisible
        {
            get => (bool)GetValue(IsVisibleProperty)!;
            set => SetValue(IsVisibleProperty, value);
        }

        public bool IsEnabled
        {
            get => (bool)GetValue(IsEnabledProperty)!;
            set => SetValue(IsEnabledProperty, value);
        }

        public Color? BackgroundColor
        {
            get => (Color?)GetValue(BackgroundColorProperty);
            set => SetValue(BackgroundColorProperty, value);
        }

        public int ZIndex { get; set; }
        public double WidthRequest { get; set; } = -1;
        public double HeightRequest { get; set; } = -1;
        public ResourceDictionary Resources { get; set; } = new();
        /// <summary>
        /// Style, Triggers and Resources are only stored here, while MAUI applies style setters and
        /// triggers to the element and looks up its resources.
        /// </summary>
        public Style? Style { get; set; }
        public IList<TriggerBase> Triggers { get; } = new List<TriggerBase>();
        public bool IsFocused { get; private set; }

        /// <summary>
        /// Always true here and raises no Focused event, while MAUI reports whether the platform
        /// gave focus and raises Focused.
        /// </summary>
        public bool Focus() => IsFocused = true;

        public void Unfocus() => IsFocused = false;

        /// <summary>What the platform does when the element enters the window: raises Loaded here and inside.</summary>
        public void SendLoaded() => Raise(this, e => e.Loaded);

        /// <summary>What the platform does when the element leaves the window: raises Unloaded here and inside.</summary>
        public void SendUnloaded() => Raise(this, e => e.Unloaded);

        static void Raise(VisualElement element, Func<VisualElement, EventHandler?> handler)
        {
            handler(element)?.Invoke(element, EventArgs.Empty);
            foreach (var child in element.GetVisualChildren().OfType<VisualElement>())
                Raise(child, handler);
        }
    }

    public static class ViewExtensions
    {
        /// <summary>
        /// Does nothing here, while MAUI marks the view to be measured again.
        /// </summary>
        public static void InvalidateMeasure(this VisualElement view) { }
    }

    public class View : VisualElement, IView
    {
        public View() => GestureRecognizers = new ElementCollection<IGestureRecognizer>(this);

        public Thickness Margin { get; set; }
        public LayoutOptions HorizontalOptions { get; set; } = LayoutOptions.Fill;
        public LayoutOptions VerticalOptions { get; set; } = LayoutOptions.Fill;
        public IList<IGestureRecognizer> GestureRecognizers { get; }
    }

    [ContentProperty(nameof(Children))]
    public abstract class Layout : View
    {
        protected Layout() => Children = new ElementCollection<IView>(this);

        public IList<IView> Children { get; }

        public Thickness Padding { get; set; }

        public void Add(IView child) => Children.Add(child);

        public bool Remove(IView child) => Children.Remove(child);
    }

    public class StackLayout : Layout
    {
        public double Spacing { get; set; }
    }

    public class HorizontalStackLayout : StackLayout { }

    public class VerticalStackLayout : StackLayout { }

    /// <summary>
    /// Empty here, while MAUI's AbsoluteLayout also has the LayoutBounds and LayoutFlags attached
    /// properties.
    /// </summary>
    public class AbsoluteLayout : Layout { }

    [ContentProperty(nameof(Content))]
    public class ContentView : View
    {
        View? _content;

        public View? Content
        {
            get => _content;
            set => ReplaceLogicalChild(ref _content, value);
        }
    }

    public class Page : VisualElement
    {
        public static readonly BindableProperty TitleProperty = BindableProperty.Create(nameof(Title), typeof(string), typeof(Page));

        public string? Title
        {
            get => (string?)GetValue(TitleProperty);
            set => SetValue(TitleProperty, value);
        }

        public IList<ToolbarItem> ToolbarItems { get; } = new List<ToolbarItem>();

        /// <summary>The last alert or prompt shown, as (title, message).</summary>
        public (string Title, string Message)? LastAlert { get; private set; }

        /// <summary>What the next alert with two buttons answers; a test sets it beforehand.</summary>
        public bool AlertAnswer { get; set; } = true;

        /// <summary>What the user types in the next prompt (null: the user cancels); a test sets it beforehand.</summary>
        public string? PromptAnswer { get; set; } = string.Empty;

        /// <summary>
        /// Completes at once here, while MAUI's task completes only when the user closes the alert.
        /// </summary>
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

        /// <summary>
        /// The placeholder, length limit, keyboard and initial value are ignored here, while MAUI's
        /// prompt applies them to its text box; the task completes at once instead of when the user
        /// answers.
        /// </summary>
        public Task<string?> DisplayPromptAsync(string title, string message, string accept = "OK", string cancel = "Cancel",
            string? placeholder = null, int maxLength = -1, Keyboard? keyboard = null, string initialValue = "")
        {
            LastAlert = (title, message);
            return Task.FromResult(PromptAnswer);
        }

        /// <summary>What the platform does when the page is shown.</summary>
        public void SendAppearing() => OnAppearing();

        /// <summary>What the platform does when the page is hidden.</summary>
        public void SendDisappearing() => OnDisappearing();

        /// <summary>What the device's back button does: true when the page handled it.</summary>
        public bool SendBackButtonPressed() => OnBackButtonPressed();

        protected virtual void OnAppearing() { }

        protected virtual void OnDisappearing() { }

        protected virtual bool OnBackButtonPressed() => false;
    }

    [ContentProperty(nameof(Content))]
    public class ContentPage : Page
    {
        View? _content;

        public View? Content
        {
            get => _content;
            set => ReplaceLogicalChild(ref _content, value);
        }
    }

    public class MenuItem : Element
    {
        public event EventHandler? Clicked;

        public string? Text { get; set; }

        /// <summary>What a tap does: raises Clicked.</summary>
        public void SendClicked() => Clicked?.Invoke(this, EventArgs.Empty);
    }

    public class ToolbarItem : MenuItem { }

    public class Label : View
    {
        public static readonly BindableProperty TextProperty = BindableProperty.Create(nameof(Text), typeof(string), typeof(Label));

        public string? Text
        {
            get => (string?)GetValue(TextProperty);
            set => SetValue(TextProperty, value);
        }

        public double FontSize { get; set; }
        public FontAttributes FontAttributes { get; set; }
        public Color? TextColor { get; set; }
        public LineBreakMode LineBreakMode { get; set; }
        public TextAlignment HorizontalTextAlignment { get; set; }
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
        public Keyboard Keyboard { get; set; } = Keyboard.Default;
        public double FontSize { get; set; }
        public TextAlignment HorizontalTextAlignment { get; set; }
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

        /// <summary>
        /// Checking a button here leaves the others in its group checked, while MAUI unchecks the
        /// rest of the same group.
        /// </summary>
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
        /// <summary>
        /// Changing Minimum or Maximum here does not re-clamp Value, as MAUI's slider does; only
        /// setting Value clamps it, and Math.Clamp throws an ArgumentException when Minimum exceeds
        /// Maximum.
        /// </summary>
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
        /// <summary>
        /// Date starts at DateTime's default value here, while MAUI's picker starts at today, and
        /// no MinimumDate or MaximumDate limits it.
        /// </summary>
        public static readonly BindableProperty DateProperty = BindableProperty.Create(nameof(Date), typeof(DateTime), typeof(DatePicker),
            propertyChanged: (b, o, n) => ((DatePicker)b).DateSelected?.Invoke(b, new DateChangedEventArgs((DateTime)o!, (DateTime)n!)));

        public event EventHandler<DateChangedEventArgs>? DateSelected;

        public DateTime Date
        {
            get => (DateTime)GetValue(DateProperty)!;
            set => SetValue(DateProperty, value);
        }
    }

    /// <summary>A drop-down list: setting SelectedIndex (or SelectedItem) raises SelectedIndexChanged.</summary>
    public class Picker : View
    {
        public static readonly BindableProperty SelectedIndexProperty = BindableProperty.Create(nameof(SelectedIndex), typeof(int), typeof(Picker), -1,
            propertyChanged: (b, o, n) => ((Picker)b).SelectedIndexChanged?.Invoke(b, EventArgs.Empty));

        public event EventHandler? SelectedIndexChanged;

        public string? Title { get; set; }
        public System.Collections.IList? ItemsSource { get; set; }
        public double FontSize { get; set; }
        public TextAlignment HorizontalTextAlignment { get; set; }

        public int SelectedIndex
        {
            get => (int)GetValue(SelectedIndexProperty)!;
            // Any index is kept here, while MAUI clamps SelectedIndex to the items' range; out of
            // range, SelectedItem gives null.
            set => SetValue(SelectedIndexProperty, value);
        }

        public object? SelectedItem
        {
            get => SelectedIndex >= 0 && SelectedIndex < (ItemsSource?.Count ?? 0) ? ItemsSource![SelectedIndex] : null;
            set => SelectedIndex = ItemsSource?.IndexOf(value) ?? -1;
        }
    }

    public class ActivityIndicator : View
    {
        public static readonly BindableProperty IsRunningProperty = BindableProperty.Create(nameof(IsRunning), typeof(bool), typeof(ActivityIndicator));

        public bool IsRunning
        {
            get => (bool)GetValue(IsRunningProperty)!;
            set => SetValue(IsRunningProperty, value);
        }
    }

    /// <summary>
    /// Empty here, while MAUI's ProgressBar has a Progress value and a ProgressTo animation.
    /// </summary>
    public class ProgressBar : View { }

    /// <summary>
    /// Empty here, while MAUI's BoxView has a Color and a CornerRadius.
    /// </summary>
    public class BoxView : View { }

    public abstract class ImageSource
    {
        public static ImageSource FromFile(string file) => new FileImageSource { File = file };

        public static implicit operator ImageSource(string source) => FromFile(source);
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
    /// <summary>
    /// Shape derives from BindableObject here, not from View as in MAUI, and Parse turns any shape
    /// text into a RoundRectangle whose radius is read from the last word.
    /// </summary>
    public abstract class Shape : BindableObject
    {
        /// <summary>A border's StrokeShape as XAML writes it: "RoundRectangle 12".</summary>
        public static Shape Parse(string text) =>
            new RoundRectangle { CornerRadius = CornerRadius.Parse(text.Split(' ', StringSplitOptions.RemoveEmptyEntries).Last()) };
    }

    public class RoundRectangle : Shape
    {
        public CornerRadius CornerRadius { get; set; }
    }
}

namespace Microsoft.Maui.Controls
{
    public class Button : View
    {
        public event EventHandler? Clicked;

        public string? Text { get; set; }
        public ImageSource? ImageSource { get; set; }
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

        public Brush? Stroke { get; set; }
        public Shapes.Shape? StrokeShape { get; set; }
        public double StrokeThickness { get; set; } = 1;
        public Thickness Padding { get; set; }

        public View? Content
        {
            get => _content;
            set => ReplaceLogicalChild(ref _content, value);
        }
    }

    [ContentProperty(nameof(Content))]
    public class ScrollView : View
    {
        View? _content;

        public View? Content
        {
            get => _content;
            set => ReplaceLogicalChild(ref _content, value);
        }
    }

    public class Image : View
    {
        public static readonly BindableProperty SourceProperty = BindableProperty.Create(nameof(Source), typeof(ImageSource), typeof(Image));

        public ImageSource? Source
        {
            get => (ImageSource?)GetValue(SourceProperty);
            set => SetValue(SourceProperty, value);
        }
    }

    public class RowDefinition
    {
        public RowDefinition() { }

        public RowDefinition(GridLength height) => Height = height;

        public GridLength Height { get; set; } = GridLength.Star;
    }

    public class ColumnDefinition
    {
        public ColumnDefinition() { }

        public ColumnDefinition(GridLength width) => Width = width;

        public GridLength Width { get; set; } = GridLength.Star;
    }

    public class RowDefinitionCollection : List<RowDefinition>
    {
        public static RowDefinitionCollection Parse(string text)
        {
            var rows = new RowDefinitionCollection();
            rows.AddRange(text.Split(',').Select(h => new RowDefinition(GridLength.Parse(h))));
            return rows;
        }
    }

    public class ColumnDefinitionCollection : List<ColumnDefinition>
    {
        public static ColumnDefinitionCollection Parse(string text)
        {
            var columns = new ColumnDefinitionCollection();
            columns.AddRange(text.Split(',').Select(w => new ColumnDefinition(GridLength.Parse(w))));
            return columns;
        }
    }

    public class Grid : Layout
    {
        /// <summary>
        /// Private here, while MAUI's Grid exposes these as public fields for bindings and styles.
        /// </summary>
        static readonly BindableProperty RowProperty = BindableProperty.Create("Row", typeof(int), typeof(Grid));
        static readonly BindableProperty ColumnProperty = BindableProperty.Create("Column", typeof(int), typeof(Grid));
        static readonly BindableProperty RowSpanProperty = BindableProperty.Create("RowSpan", typeof(int), typeof(Grid), 1);
        static readonly BindableProperty ColumnSpanProperty = BindableProperty.Create("ColumnSpan", typeof(int), typeof(Grid), 1);

        public RowDefinitionCollection RowDefinitions { get; set; } = new();
        public ColumnDefinitionCollection ColumnDefinitions { get; set; } = new();
        public double RowSpacing { get; set; }
        public double ColumnSpacing { get; set; }

        /// <summary>
        /// Negative rows and columns and spans below 1 are stored as given, while MAUI's Grid
        /// rejects them with an ArgumentException.
        /// </summary>
        public static void SetRow(BindableObject bindable, int value) => bindable.SetValue(RowProperty, value);
        public static int GetRow(BindableObject bindable) => (int)bindable.GetValue(RowProperty)!;
        public static void SetColumn(BindableObject bindable, int value) => bindable.SetValue(ColumnProperty, value);
        public static int GetColumn(BindableObject bindable) => (int)bindable.GetValue(ColumnProperty)!;
        public static void SetRowSpan(BindableObject bindable, int value) => bindable.SetValue(RowSpanProperty, value);
        public static void SetColumnSpan(BindableObject bindable, int value) => bindable.SetValue(ColumnSpanProperty, value);
    }

    public static class GridExtensions
    {
        /// <summary>Adds a child to a grid in the given cell.</summary>
        public static void Add(this Grid grid, IView view, int column = 0, int row = 0)
        {
            if (view is BindableObject bindable)
            {
                Grid.SetColumn(bindable, column);
                Grid.SetRow(bindable, row);
            }
            grid.Children.Add(view);
        }
    }
}

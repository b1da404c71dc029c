// Stand-in for MAUI's item views (Microsoft.Maui.Controls): CollectionView and CarouselView keep their items and
// template and make a view from the template for each item of ItemsSource (kept up to date with an observable source);
// setting SelectedItem raises SelectionChanged and setting Position raises PositionChanged. Nothing is drawn.
using System.Collections;
using System.Collections.Specialized;

namespace Microsoft.Maui.Controls
{
    public enum SelectionMode { None, Single, Multiple }

    public enum ItemsLayoutOrientation { Vertical, Horizontal }

    public enum ScrollToPosition { MakeVisible, Start, Center, End }

    public interface IItemsLayout { }

    public abstract class ItemsLayout : IItemsLayout
    {
        public ItemsLayoutOrientation Orientation { get; set; }
    }

    public class LinearItemsLayout : ItemsLayout
    {
        public LinearItemsLayout() { }

        public LinearItemsLayout(ItemsLayoutOrientation orientation) => Orientation = orientation;

        public double ItemSpacing { get; set; }
    }

    public class GridItemsLayout : ItemsLayout
    {
        public GridItemsLayout(int span, ItemsLayoutOrientation orientation)
        {
            Span = span;
            Orientation = orientation;
        }

        public int Span { get; set; }
        public double HorizontalItemSpacing { get; set; }
        public double VerticalItemSpacing { get; set; }
    }

    public class ItemsView : View
    {
        public static readonly BindableProperty ItemsSourceProperty = BindableProperty.Create(nameof(ItemsSource), typeof(IEnumerable), typeof(ItemsView),
            propertyChanged: (b, o, n) => ((ItemsView)b).OnItemsSourceChanged(o as IEnumerable, n as IEnumerable));

        readonly List<Element> _itemViews = new();
        DataTemplate? _itemTemplate;

        public IEnumerable? ItemsSource
        {
            get => (IEnumerable?)GetValue(ItemsSourceProperty);
            set => SetValue(ItemsSourceProperty, value);
        }

        public DataTemplate? ItemTemplate
        {
            get => _itemTemplate;
            set
            {
                _itemTemplate = value;
                CreateItemViews();
            }
        }

        void OnItemsSourceChanged(IEnumerable? oldItems, IEnumerable? newItems)
        {
            if (oldItems is INotifyCollectionChanged oldCollection)
                oldCollection.CollectionChanged -= OnItemsChanged;
            if (newItems is INotifyCollectionChanged newCollection)
                newCollection.CollectionChanged += OnItemsChanged;
            CreateItemViews();
        }

        void OnItemsChanged(object? sender, NotifyCollectionChangedEventArgs e) => CreateItemViews();

        /// <summary>Makes a view from ItemTemplate for each item (its BindingContext), as the control shows them.</summary>
        void CreateItemViews()
        {
            // Each change to the items or the template drops and rebuilds every item view, and one
            // view is made for every item in this stub, unlike MAUI's CollectionView, which
            // creates views only for items on screen and recycles them.
            foreach (var view in _itemViews)
                RemoveLogicalChild(view);
            _itemViews.Clear();
            foreach (var item in ItemsSource ?? Array.Empty<object>())
            {
                var template = ItemTemplate is DataTemplateSelector selector ? selector.SelectTemplate(item, this) : ItemTemplate;
                if (template?.CreateContent() is not Element view)
                    continue;
                view.BindingContext = item;
                _itemViews.Add(view);
                AddLogicalChild(view);
            }
        }

        /// <summary>Scrolling moves nothing here.</summary>
        public void ScrollTo(object item, object? group = null, ScrollToPosition position = ScrollToPosition.MakeVisible, bool animate = true) { }

        public void ScrollTo(int index, int groupIndex = -1, ScrollToPosition position = ScrollToPosition.MakeVisible, bool animate = true) { }
    }

    public class SelectionChangedEventArgs : EventArgs
    {
        public SelectionChangedEventArgs(IReadOnlyList<object> previousSelection, IReadOnlyList<object> currentSelection)
        {
            PreviousSelection = previousSelection;
            CurrentSelection = currentSelection;
        }

        public IReadOnlyList<object> PreviousSelection { get; }
        public IReadOnlyList<object> CurrentSelection { get; }
    }

    public class SelectableItemsView : ItemsView
    {
        public static readonly BindableProperty SelectedItemProperty = BindableProperty.Create(nameof(SelectedItem), typeof(object), typeof(SelectableItemsView),
            propertyChanged: (b, o, n) => ((SelectableItemsView)b).SelectionChanged?.Invoke(b, new SelectionChangedEventArgs(Selection(o), Selection(n))));

        public event EventHandler<SelectionChangedEventArgs>? SelectionChanged;

        public SelectionMode SelectionMode { get; set; }

        /// <summary>Setting it is what the user's tap on an item does.</summary>
        public object? SelectedItem
        {
            get => GetValue(SelectedItemProperty);
            set => SetValue(SelectedItemProperty, value);
        }

        static IReadOnlyList<object> Selection(object? item) => item == null ? Array.Empty<object>() : new[] { item };
    }

    public class CollectionView : SelectableItemsView
    {
        /// <summary>
        /// Kept but never read in this stub, since nothing is laid out; in MAUI this decides
        /// whether items form a vertical list, a horizontal list or a grid.
        /// </summary>
        public IItemsLayout? ItemsLayout { get; set; }
    }

    public class PositionChangedEventArgs : EventArgs
    {
        public PositionChangedEventArgs(int previousPosition, int currentPosition)
        {
            PreviousPosition = previousPosition;
            CurrentPosition = currentPosition;
        }

        public int PreviousPosition { get; }
        public int CurrentPosition { get; }
    }

    public class CarouselView : ItemsView
    {
        public static readonly BindableProperty PositionProperty = BindableProperty.Create(nameof(Position), typeof(int), typeof(CarouselView),
            propertyChanged: (b, o, n) => ((CarouselView)b).PositionChanged?.Invoke(b, new PositionChangedEventArgs((int)o!, (int)n!)));

        public event EventHandler<PositionChangedEventArgs>? PositionChanged;

        /// <summary>Setting it is what the user's swipe does.</summary>
        public int Position
        {
            get => (int)GetValue(PositionProperty)!;
            set => SetValue(PositionProperty, value);
        }
    }

    /// <summary>
    /// Has no members in this stub, unlike MAUI's IndicatorView, which has properties such as the
    /// indicator colors and the count of items it marks.
    /// </summary>
    public class IndicatorView : View { }
}

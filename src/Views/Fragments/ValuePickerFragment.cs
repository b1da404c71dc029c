/*
 * A subclass calls Fill to build a five-column grid of value buttons, then Show to highlight the
 * current value and reveal the overlay. A tap hides and disables the overlay, then passes the
 * button's text to OnValueSelected.
 */
namespace EvnoNex.Views.Fragments;

/// <summary>
/// A full-page overlay of value buttons shown over the survey page; tapping a value hides it and reports the value.
/// </summary>
public abstract class ValuePickerFragment : ContentView
{
    private const int COLUMNS = 5;
    private readonly Grid _valuesGrid = new() { ColumnSpacing = 4, RowSpacing = 4, Padding = new Thickness(10) };

    protected ValuePickerFragment()
    {
        BackgroundColor = Colors.White;
        Content = new ScrollView { Content = _valuesGrid };
    }

    protected void Fill(IEnumerable<string> values)
    {
        // Clearing first means a second Fill replaces the old buttons instead of adding to them.
        _valuesGrid.Children.Clear();
        _valuesGrid.ColumnDefinitions = new ColumnDefinitionCollection();
        for (var column = 0; column < COLUMNS; column++)
            _valuesGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });

        var index = 0;
        foreach (var value in values)
        {
            var button = new Button { Text = value };
            button.Clicked += (_, _) =>
            {
                IsVisible = false;
                IsEnabled = false;
                OnValueSelected(value);
            };
            // Values go left to right, then down. For example, index 7 lands in column 7 % 5 = 2,
            // row 7 / 5 = 1.
            _valuesGrid.Add(button, index % COLUMNS, index / COLUMNS);
            index++;
        }
    }

    /// <summary>Shows the overlay with the current value highlighted.</summary>
    protected Task Show(string? current)
    {
        foreach (var button in _valuesGrid.Children.OfType<Button>())
            button.BackgroundColor = button.Text == current ? Color.FromArgb("#18613B") : Colors.LightGray;
        IsVisible = true;
        IsEnabled = true;
        // The task completes at once, without waiting for a choice; the choice arrives later
        // through OnValueSelected.
        return Task.CompletedTask;
    }

    protected abstract void OnValueSelected(string value);
}

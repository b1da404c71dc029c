using EvnoNex.Helpers;
using EvnoNex.Resources.Localization;
using EvnoNex.ViewModels;

namespace EvnoNex.Views.Questions;

/// <summary>
/// Class for decimal question representation.
/// </summary>
public partial class DecimalQuestion : ContentView
{
    /// <summary>
    /// Initializes a new instance of the <see cref="DecimalQuestion"/> class.
    /// </summary>
    /// <param name="viewModel">Survey view model.</param>
    public DecimalQuestion(SurveyViewModel viewModel)
    {
        InitializeComponent();
        BindingContext = viewModel;

        Loaded += DecimalQuestion_Loaded;
    }

    private void DecimalQuestion_Loaded(object? sender, EventArgs e)
    {
        if (string.IsNullOrWhiteSpace(TextEntryDecimal.Text))
        {
            TextEntryDecimal.Focus();
        }
    }

    /// <summary>
    /// Sets the entry text from the given value, converted to the current culture.
    /// </summary>
    /// <param name="text">The value to show.</param>
    public void ChangeResult(string text)
    {
        // Blank input leaves the current entry text unchanged instead of clearing it.
        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        // Setting Text is queued on the app dispatcher, and nothing happens when
        // Application.Current is null. ToString formats the parsed number in the current culture.
        Application.Current?.Dispatcher.Dispatch(() => TextEntryDecimal.Text = ConvertDecimalToCurrentCulture.ConvertStringToDouble(text).ToString());
    }

    /// <summary>
    /// Relies on BindingContext still being the SurveyViewModel set in the constructor; any other
    /// type makes the cast throw.
    /// </summary>
    private void OnResultChanged(object sender, EventArgs e) => ((SurveyViewModel)BindingContext).ResultChanged(sender, e);
}

/*
 * Hosts an entry for whole-number survey answers. It focuses the entry on load when empty, sets
 * its text from outside by parsing and truncating on the UI dispatcher, and strips '.' and ','
 * before passing text changes to the shared survey view model.
 */
using EvnoNex.Helpers;
using EvnoNex.ViewModels;

namespace EvnoNex.Views.Questions;


public partial class IntegerQuestion : ContentView
{
    public IntegerQuestion(SurveyViewModel viewModel)
    {
        InitializeComponent();
        BindingContext = viewModel;
        Loaded += IntegerQuestion_Loaded;
    }

    private void IntegerQuestion_Loaded(object sender, EventArgs e)
    {
        if (string.IsNullOrWhiteSpace(TextEntryInteger.Text))
        {
            TextEntryInteger.Focus();
        }
    }

    public void ChangeResult(string text)
    {
        if (text is null)
            return;

        if (Application.Current is not null)
        {
            Application.Current.Dispatcher.Dispatch(() =>
            {
                // The cast to long truncates toward zero, so a parsed 3.7 shows as "3".
                TextEntryInteger.Text = ((long)ConvertDecimalToCurrentCulture.ConvertStringToDouble(text)).ToString();

            });
        }
    }

    private void OnResultChanged(object sender, EventArgs e)
    {
        if (e is TextChangedEventArgs args && args.NewTextValue is not null)
        {
            if (args.NewTextValue.Contains('.') || args.NewTextValue.Contains(','))
            {
                // Removing separators turns "1,5" into "15". Returning skips forwarding the
                // separator-bearing text to the view model.
                TextEntryInteger.Text = new string(args.NewTextValue.Where(c => c != '.' && c != ',').ToArray());
                return;
            }
        }

        ((SurveyViewModel)BindingContext).ResultChanged(sender, e);
    }
}

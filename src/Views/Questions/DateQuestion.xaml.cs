/*
 * Shows a date question for a survey, sharing the survey view model as binding context, presetting
 * its picker from a "yyyy-MM-dd" string and passing picker changes on to the view model.
 */
namespace EvnoNex.Views.Questions;

public partial class DateQuestion : ContentView
{
	public DateQuestion(ViewModels.SurveyViewModel viewModel)
	{
		InitializeComponent();
		BindingContext = viewModel;
	}

	public void ChangeResult(string dateString)
	{
		if (string.IsNullOrEmpty(dateString))
		{
			return;
		}

		// Text in any other format, or an impossible date such as "2023-02-30", fails the parse
		// and leaves the picker's current date unchanged.
		if (DateTime.TryParseExact(dateString, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var date))
		{
			DatePickerControl.Date = date;
		}
	}

	private void OnResultChanged(object sender, EventArgs e)
	{
		((ViewModels.SurveyViewModel)BindingContext).ResultChanged(sender, e);
	}
}

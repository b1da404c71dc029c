/*
 * Backs a numeric enumeration question view whose entries sit inside a CollectionView and are
 * bound to a SurveyViewModel. ChangeResult writes stored integer results into those entries after
 * a short dispatched delay, matching each entry to a position through QuestionResultService. Typed
 * text is filtered before being forwarded to the view model's ResultChanged. Plus and minus
 * buttons find the Entry in their own Grid and step its text up or down.
 */
using EvnoNex.ViewModels;

namespace EvnoNex.Views.Questions;

public partial class EnumerationQuestion : ContentView
{
	public EnumerationQuestion(SurveyViewModel viewModel)
	{
		InitializeComponent();
		BindingContext = viewModel;
	}

    internal void ChangeResult(System.Collections.ObjectModel.ObservableCollection<int> result)
    {
        // A null or empty result list leaves every entry as it is.
        if (result == null || result.Count == 0)
        {
            return;
        }
        var collectionView = this.GetVisualTreeDescendants().OfType<CollectionView>().FirstOrDefault();

        if (collectionView != null)
        {
            // The update runs later on the dispatcher after a 5 ms delay, and UpdateEntryValues
            // looks the CollectionView up again instead of reusing this one.
            Dispatcher.Dispatch(async () =>
            {
                await Task.Delay(5);
                UpdateEntryValues(result);
            });
        }
    }

    private void UpdateEntryValues(System.Collections.ObjectModel.ObservableCollection<int> results)
    {
        var collectionView = this.GetVisualTreeDescendants().OfType<CollectionView>().FirstOrDefault();
        if (collectionView != null)
        {
            var entries = collectionView.GetVisualTreeDescendants().OfType<Entry>().ToList();
            foreach (var entry in entries)
            {
                // Entries whose index is negative or past the end of results keep their text; with
                // three results, an entry at index 3 is skipped.
                int i = Services.QuestionResultService.GetEnumerationEntryIndex(entry);
                if (i >= 0 && i < results.Count)
                    entry.Text = results[i].ToString();
            }
        }
    }

    void OnResultChanged(object sender, EventArgs e)
    {
        Entry entry = (Entry)sender;
        if (e is TextChangedEventArgs textEvent)
        {
            // Removing '.' and ',' rewrites the text and returns without notifying the view model,
            // so "1.5" becomes "15".
            if (textEvent.NewTextValue != null && (textEvent.NewTextValue.Contains('.') || textEvent.NewTextValue.Contains(',')))
            {
                entry.Text = new string(textEvent.NewTextValue.Where(c => c != '.' && c != ',').ToArray());
                return;
            }
            else if (int.TryParse(textEvent.NewTextValue, out int value))
            {
                // Values outside 0 to 9999 revert to the previous text, while text that fails to
                // parse, including empty text, falls through to the view model.
                if (value < 0 || value > 9999)
                {
                    entry.Text = textEvent.OldTextValue;
                    return;
                }
            }
        }
        ((SurveyViewModel)BindingContext).ResultChanged(sender, e);
    }

    void OnIncrementClicked(object sender, EventArgs e)
    {
        IncrementEnumerationValue(sender, e);
    }


    void OnDecrementClicked(object sender, EventArgs e)
    {
        DecrementEnumerationValue(sender, e);
    }

    void IncrementEnumerationValue(object sender, EventArgs e)
    {
        if (sender is Button button)
        {
            var entry = FindSiblingEntry(button);
            if (entry != null)
            {
                // Parsed values from 0 to 9999 are incremented, so "4" becomes "5", and text that
                // fails to parse becomes "1".
                if (int.TryParse(entry.Text, out int enm))
                {
                    if (enm >= 0 && enm <= 9999)
                    {
                        entry.Text = (enm + 1).ToString();
                    }
                }
                else
                    entry.Text = "1";
            }
        }
	}

    void DecrementEnumerationValue(object sender, EventArgs e)
    {
        if (sender is Button button)
        {
            var entry = FindSiblingEntry(button);
            if (entry != null)
            {
                // Only positive parsed values are decremented, so "3" becomes "2", while zero,
                // negatives and text that fails to parse all become "0".
                if (int.TryParse(entry.Text, out int enm) && enm > 0)
                {
                    if (enm >= 0 && enm <= 9999)
                    {
                        entry.Text = (enm - 1).ToString();
                    }
                }
                else
                    entry.Text = "0";
            }
        }
    }

    /// <summary>
    /// Returns the first Entry among the children of the button's parent Grid, or null when the
    /// button's parent is not a Grid.
    /// </summary>
    private Entry? FindSiblingEntry(Button button)
    {
        if (button.Parent is Grid grid)
            return grid.Children.OfType<Entry>().FirstOrDefault();
        else
            return null;
    }
}

/*
 * Builds, in code, a sheet anchored to the bottom of its parent, with a title and one button per
 * EntriesSortOptions value. Each button raises SortingApplied with its own option. Colours and
 * styles come from the application's resource dictionary, so they must be defined before the sheet
 * is built.
 */
using EvnoNex.Resources.Enums;
using EvnoNex.Resources.Localization;

namespace EvnoNex.Views;

/// <summary>Bottom sheet of the Answers tab listing the sort orders; tapping one raises SortingApplied.</summary>
public class EntriesFilterSheetFragment : ContentView
{
    public EntriesFilterSheetFragment()
    {
        var resources = Application.Current!.Resources;
        var list = new VerticalStackLayout { Padding = 20, Spacing = 10 };
        list.Add(new Label { Text = AppResources.SortBy, Style = (Style)resources["TitleEntries"] });
        foreach (var option in Enum.GetValues<EntriesSortOptions>())
        {
            // The label is looked up under "Sort" plus the member name, so a member X needs a
            // resource key SortX. Otherwise GetString returns null and the button shows no text.
            var button = new Button { Text = AppResources.ResourceManager.GetString("Sort" + option), Style = (Style)resources["QuestionBtn"] };
            // A foreach variable is fresh on each pass, so each lambda reports the option of its
            // own button.
            button.Clicked += (_, _) => SortingApplied?.Invoke(this, option);
            list.Add(button);
        }

        VerticalOptions = LayoutOptions.End;
        ZIndex = 20;
        Content = new Border { Style = (Style)resources["BorderEntries"], Content = list };
        this.SetAppThemeColor(BackgroundColorProperty, (Color)resources["Background_Primary"], (Color)resources["Dark_Primary"]);
    }

    public event EventHandler<EntriesSortOptions>? SortingApplied;
}

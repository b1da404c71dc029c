/*
 * Code-behind for an entries page that binds an EntriesViewModel and forwards checkbox, selection,
 * delete and sync events to it. A sort sheet is built on first appearance and added to
 * GridCollection. While the sheet is open, the entry list is disabled and the selection, delete
 * and sync handlers do nothing.
 */
using EvnoNex.Resources.Enums;
using EvnoNex.ViewModels;
using EvnoNex.Views;

namespace EvnoNex;

public partial class EntriesPage : ContentPage
{
    /// <summary>
    /// Null until the first OnAppearing; the delete, selection and sync handlers read it without a
    /// null check.
    /// </summary>
    EntriesFilterSheetFragment sortingSheet;

    public EntriesPage(EntriesViewModel viewModel)
    {
        InitializeComponent();
        BindingContext = viewModel;
    }

    EntriesViewModel ViewModel => (EntriesViewModel)BindingContext;

    void OnSortingApplied(object sender, EntriesSortOptions e)
    {
        SetSortingSheetVisibility(false);

        // The sheet closes either way, but the collection is re-sorted only when the chosen option
        // differs from the current SortType.
        if (ViewModel.SortType != e)
            ViewModel.SortCollection(e);
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        Application.Current.Dispatcher.Dispatch(() => ViewModel.IsLoading = true);
        ViewModel.OnAppearing();
        CreateSortingPage();
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        // Disposal runs on a thread-pool task that is not awaited, so leaving the page does not
        // wait for it.
        Task.Run(() => ViewModel.Dispose()).ConfigureAwait(false);
    }

    void CreateSortingPage()
    {
        // Reused on later appearances, so SortingApplied is subscribed only once.
        if (sortingSheet == null)
        {
            sortingSheet = new EntriesFilterSheetFragment();
            sortingSheet.SortingApplied += OnSortingApplied;

            sortingSheet.IsVisible = false;
            sortingSheet.IsEnabled = false;

            Application.Current.Dispatcher.Dispatch(() => GridCollection.Add(sortingSheet));
        }
    }

    void OnSortingClicked(object sender, EventArgs e)
    {
        SetSortingSheetVisibility(true);
    }

    void CheckedFormChanged(object sender, CheckedChangedEventArgs e)
    {
        var checkbox = (CheckBox)sender;
        // The value is null if the checkbox's context is not a FilledForm, and that null is passed
        // on.
        var obj = checkbox.BindingContext as Models.FilledForm;

        ViewModel.CheckedFormChanged(obj, checkbox);
    }

    void OnDeleteClicked(object sender, EventArgs e)
    {
        if (ViewModel.IsLoading || sortingSheet.IsVisible)
            return;

        ViewModel.OnDeleteClicked(this);
    }

    void OnSelectionFormChanged(object sender, EventArgs e)
    {
        if (!sortingSheet.IsVisible)
            ViewModel.OnSelectionFormChanged(sender);
    }

    async void OnSyncButtonClicked(object sender, EventArgs e)
    {
        if (!sortingSheet.IsVisible)
            await ViewModel.Sync();
    }

    private void SetSortingSheetVisibility(bool isVisible)
    {
        sortingSheet.IsVisible = isVisible;
        sortingSheet.IsEnabled = isVisible;

        entryCollection.IsEnabled = !isVisible;
    }
}

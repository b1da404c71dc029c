using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using EvnoNex.Helpers;
using EvnoNex.Models;
using EvnoNex.Repositories.Interfaces;
using EvnoNex.Resources.Enums;
using EvnoNex.Resources.Localization;
using EvnoNex.Services;
using EvnoNex.Services.Interfaces;

namespace EvnoNex.ViewModels;

/// <summary>The Answers tab: the filled forms on the device, sorted, ticked and deleted, synced, opened for review.</summary>
public partial class EntriesViewModel : ObservableObject
{
    private readonly IFilledFormRepository _filledFormRepository;
    private readonly FormSyncService _formSyncService;
    private readonly IAuthenticationStateService _authenticationStateService;

    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private bool _isEmpty;
    [ObservableProperty] private bool _connected;
    [ObservableProperty] private ObservableCollection<FilledForm> _filledForms = new();

    public EntriesViewModel(IFilledFormRepository filledFormRepository, FormSyncService formSyncService,
        IAuthenticationStateService authenticationStateService)
    {
        _filledFormRepository = filledFormRepository;
        _formSyncService = formSyncService;
        _authenticationStateService = authenticationStateService;
    }

    public EntriesSortOptions SortType { get; private set; } = EntriesSortOptions.DateDescending;

    /// <summary>Loads the filled forms off the UI thread, in the current order.</summary>
    public async Task OnAppearing()
    {
        try
        {
            Connected = _authenticationStateService.IsConnected;
            // ToList runs inside Task.Run so the repository read and the lazy OrderBy both finish
            // off the UI thread. Only the finished list comes back.
            var forms = await Task.Run(() => Sort(_filledFormRepository.GetFilledForms(), SortType).ToList());
            // The whole collection is replaced rather than cleared and refilled, so the view gets
            // a single change.
            FilledForms = new ObservableCollection<FilledForm>(forms);
            IsEmpty = forms.Count == 0;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Error loading the filled forms: {ex.Message}");
        }
        finally
        {
            // This method never sets IsLoading, but clearing it here is how Sync's finally drops
            // the flag.
            IsLoading = false;
        }
    }

    public void SortCollection(EntriesSortOptions option)
    {
        SortType = option;
        // This re-sorts the forms already shown without rereading the repository. OrderBy is
        // stable, so equal keys keep their current order.
        FilledForms = new ObservableCollection<FilledForm>(Sort(FilledForms, option));
    }

    private static IEnumerable<FilledForm> Sort(IEnumerable<FilledForm> forms, EntriesSortOptions option) => option switch
    {
        EntriesSortOptions.DateAscending => forms.OrderBy(f => f.Time),
        EntriesSortOptions.NameAscending => forms.OrderBy(f => f.Name),
        EntriesSortOptions.TypeAscending => forms.OrderBy(f => f.Type),
        _ => forms.OrderByDescending(f => f.Time),
    };

    /// <summary>Releases the list while the tab is hidden; the next OnAppearing loads it again.</summary>
    public void Dispose() => MainThread.BeginInvokeOnMainThread(() => FilledForms = new());

    public void CheckedFormChanged(FilledForm? form, CheckBox checkbox)
    {
        if (form != null)
            form.IsChecked = checkbox.IsChecked;
    }

    /// <summary>Deletes the ticked forms (and their photos) once the user confirms.</summary>
    public async Task OnDeleteClicked(Page page)
    {
        var ticked = FilledForms.Where(f => f.IsChecked).ToList();
        // With nothing ticked no dialog appears. Only Yes deletes.
        if (ticked.Count == 0 || !await page.DisplayAlert(AppResources.EvnoNex, string.Format(AppResources.DeleteFilledForms, ticked.Count),
                AppResources.Yes, AppResources.Cancel))
            return;

        foreach (var form in ticked)
            _filledFormRepository.DeleteFilledForm(form.FullFilename);
        // Reloading drops the deleted forms and recomputes IsEmpty.
        await OnAppearing();
    }

    /// <summary>Opens the tapped form for review and clears the selection.</summary>
    public async Task OnSelectionFormChanged(object sender)
    {
        if (sender is not CollectionView { SelectedItem: FilledForm form } view)
            return;

        // Clearing the selection lets the same form be tapped again. The change this raises
        // returns at the guard, because SelectedItem is no longer a FilledForm.
        view.SelectedItem = null;
        await Shell.Current.GoToAsync("EditFormPage", new Dictionary<string, object> { ["FilledForm"] = form });
    }

    /// <summary>Syncs with the portal as the settings page does, then lists the forms again (uploaded ones are marked).</summary>
    public async Task Sync()
    {
        // IsLoading blocks a second sync while one runs. Without a signed-in user nothing happens.
        if (IsLoading || _authenticationStateService.CurrentUser is not { } user)
            return;

        IsLoading = true;
        try
        {
            var result = await _formSyncService.SyncAsync(user);
            await ErrorPopupHelper.ShowPopup(AppResources.EvnoNex, result.Message);
        }
        finally
        {
            // This sits in finally, so the list is reloaded and IsLoading cleared even when the
            // sync or the popup throws.
            await OnAppearing();
        }
    }
}

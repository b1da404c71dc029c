/*
 * Lists the form templates from the repository as FormItem cards and keeps one selected through
 * CarouselPosition. It saves the selected form's name and the carousel or grid choice in
 * AppSettings, so the next visit opens where the user left off. OnAppearing subscribes to
 * authentication changes and loads the list, and OnDisappearing removes that handler, so the two
 * calls must come in pairs. Starting or continuing a form navigates to SurveyPage with the query
 * built by GoToSurvey.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using EvnoNex.Helpers;
using EvnoNex.Models;
using EvnoNex.Repositories.Interfaces;
using EvnoNex.Resources.Localization;
using EvnoNex.Services;
using EvnoNex.Services.Interfaces;

namespace EvnoNex.ViewModels;

/// <summary>The home tab: the form templates on the device, in a carousel or a grid, to start, continue and sync.</summary>
public partial class MainPageViewModel : ObservableObject
{
    private const string CarouselMode = "Carousel", GridMode = "Grid";
    private readonly IFormTemplateRepository _formTemplateRepository;
    private readonly IFileOperationService _fileOperationService;
    private readonly IAuthenticationStateService _authenticationStateService;
    private readonly FormSyncService _formSyncService;

    /// <summary>
    /// Starts in the carousel unless the saved LastViewMode is exactly "Grid", so an unset or
    /// unknown value gives the carousel. The attribute also raises a change for IsGridView, which
    /// is derived from this field.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsGridView))]
    private bool isCarouselView = AppSettings.LastViewMode != GridMode;

    [ObservableProperty]
    private View? currentFormView;

    [ObservableProperty]
    private bool connected;

    [ObservableProperty]
    private bool isLoading;

    [ObservableProperty]
    private FormItem? selectedFormItem;

    [ObservableProperty]
    private double carouselContentWidth;

    [ObservableProperty]
    private Thickness carouselPeekAreaInsets;

    [ObservableProperty]
    private bool isPositioning;

    /// <summary>
    /// Setting this property does not run the parameterless OnCarouselPositionChanged below,
    /// because the generated change hooks take the value as a parameter; LoadForms therefore calls
    /// it itself.
    /// </summary>
    [ObservableProperty]
    private int carouselPosition;

    public MainPageViewModel(IFormTemplateRepository formTemplateRepository, IFileOperationService fileOperationService,
        IAuthenticationStateService authenticationStateService, FormSyncService formSyncService)
    {
        _formTemplateRepository = formTemplateRepository;
        _fileOperationService = fileOperationService;
        _authenticationStateService = authenticationStateService;
        _formSyncService = formSyncService;
    }

    public bool IsGridView => !IsCarouselView;

    public ObservableCollection<FormItem> FormItems { get; } = new();

    /// <summary>Name and version of the form in view.</summary>
    public string? SelectedItem { get; set; }

    public string? VersionText { get; set; }

    public void OnAppearing()
    {
        _authenticationStateService.AuthenticationStateChanged += OnAuthenticationStateChanged;
        Connected = _authenticationStateService.IsConnected;
        LoadForms();
    }

    public void OnDisappearing() => _authenticationStateService.AuthenticationStateChanged -= OnAuthenticationStateChanged;

    private void OnAuthenticationStateChanged(object? sender, EventArgs e) => Connected = _authenticationStateService.IsConnected;

    /// <summary>Lists the templates and shows the one seen last, without animating the views to it.</summary>
    private void LoadForms()
    {
        IsLoading = true;
        try
        {
            FormItems.Clear();
            SelectedFormItem = null;
            SelectedItem = VersionText = null;
            foreach (var form in _formTemplateRepository.GetFormTemplates())
                FormItems.Add(new FormItem
                {
                    Name = form.Title,
                    QuestionCount = form.Questions.Count,
                    IsEmpty = form.Questions.Count == 0,
                    VersionText = string.IsNullOrEmpty(form.Version) ? null : $"Version {form.Version}",
                    HasBackup = AppSettings.SavedBackup && AppSettings.BackedFormName == form.Title,
                });

            IsPositioning = true;
            // FindIndex gives -1 when the remembered name is not listed, and Math.Max turns that
            // into the first card: with forms A, B and C, a LastForm of B gives 1 and a LastForm
            // of Z gives 0. With no forms the position is 0 and nothing gets selected.
            CarouselPosition = Math.Max(0, FormItems.ToList().FindIndex(item => item.Name == AppSettings.LastForm));
            OnCarouselPositionChanged();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Error loading the form templates: {ex.Message}");
            CrashLogger.LogException(ex, "MainPageViewModel.LoadForms");
        }
        finally
        {
            IsPositioning = false;
            IsLoading = false;
        }
    }

    /// <summary>Makes the form at <see cref="CarouselPosition"/> the selected one, remembered for the next visit.</summary>
    public void OnCarouselPositionChanged()
    {
        if (CarouselPosition < 0 || CarouselPosition >= FormItems.Count)
            return;

        var current = FormItems[CarouselPosition];
        foreach (var item in FormItems)
            item.IsSelected = item == current;
        // This assignment runs OnSelectedFormItemChanged, which saves the name as
        // AppSettings.LastForm for the next LoadForms.
        SelectedFormItem = current;
        SelectedItem = current.Name;
        VersionText = current.VersionText;
    }

    partial void OnSelectedFormItemChanged(FormItem? value)
    {
        // The null set by LoadForms while clearing leaves the saved name as it was, so a reload
        // can return to that form.
        if (value != null)
            AppSettings.LastForm = value.Name;
    }

    public void ToggleViewMode()
    {
        IsCarouselView = !IsCarouselView;
        AppSettings.LastViewMode = IsCarouselView ? CarouselMode : GridMode;
    }

    public void UpdateOrientationFromDisplay()
    {
        var display = DeviceDisplay.Current.MainDisplayInfo;
        UpdateOrientation(display.Width > display.Height);
    }

    /// <summary>In landscape the cards take half the screen and the neighbours peek in; in portrait, the whole width.</summary>
    public void UpdateOrientation(bool isLandscape)
    {
        var display = DeviceDisplay.Current.MainDisplayInfo;
        // Pixels divided by density give device-independent units. A display 2400 pixels wide at
        // density 3 is 800 units wide: in landscape that gives 400-wide cards with an inset of 100
        // on each side, and in portrait 800-wide cards with 30 on each side.
        var width = display.Width / display.Density;
        CarouselContentWidth = isLandscape ? width / 2 : width;
        CarouselPeekAreaInsets = new Thickness(isLandscape ? width / 8 : 30, 0);
    }

    public async Task StartForm(FormItem formItem)
    {
        if (formItem.IsEmpty)
            return;

        // A backup of another form is deleted before this one starts; a backup of the same form is
        // kept, though it is not loaded here.
        if (AppSettings.SavedBackup && AppSettings.BackedFormName != formItem.Name)
            _fileOperationService.DeleteBackupForm();

        await GoToSurvey(formItem.Name, false);
    }

    /// <summary>Starts the form in view (the page's former start button).</summary>
    public async void StartNewForm(Page page)
    {
        if (SelectedFormItem != null)
            await StartForm(SelectedFormItem);
    }

    /// <summary>Continues the backed-up form at its last answered question.</summary>
    public Task ContinueForm() => GoToSurvey(AppSettings.BackedFormName, true);

    public Task ContinueForm(FormItem formItem) => GoToSurvey(formItem.Name, true);

    private Task GoToSurvey(string formName, bool loadBackup)
    {
        // Query values are strings, so the flag is sent as "True" or "False". Only a fresh start
        // adds questionIndex "0"; continuing leaves it out.
        var query = new Dictionary<string, object> { ["formFileName"] = formName, ["cleanup"] = "True", ["LoadBackup"] = loadBackup.ToString() };
        if (!loadBackup)
            query["questionIndex"] = "0";
        return Shell.Current.GoToAsync("SurveyPage", query);
    }

    /// <summary>Syncs with the portal as the signed-in user, lists the templates it left and shows the result.</summary>
    public async Task Sync()
    {
        // Does nothing while a load or sync is running, or when no user is signed in.
        if (IsLoading || _authenticationStateService.CurrentUser is not { } user)
            return;

        IsLoading = true;
        try
        {
            var result = await _formSyncService.SyncAsync(user);
            // LoadForms sets IsLoading itself and clears it in its finally, so IsLoading is
            // already false again while the popup below is shown.
            LoadForms();
            await ErrorPopupHelper.ShowPopup(AppResources.EvnoNex, result.Message);
        }
        finally
        {
            IsLoading = false;
        }
    }
}

/*
 * Drives one survey run, one question at a time. The navigation query chooses between starting
 * from a template, resuming the backup, or returning from the scanner or image pages. The form is
 * expanded into collection instances, held by IFormNavigationService and shown through cached
 * question views. Each move forward validates the current answer, writes a JSON backup and shows
 * the next question. Entering, skipping or repeating a collection changes the question list, so
 * the view cache is rebuilt. After the last question, the answers are saved as a filled-form file,
 * pictures are moved to app data, the backup is deleted and the summary page opens.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EvnoNex.Helpers;
using EvnoNex.Models;
using EvnoNex.Repositories.Interfaces;
using EvnoNex.Resources.Constant;
using EvnoNex.Resources.Enums;
using EvnoNex.Services.Interfaces;
using EvnoNex.Views.Questions;

namespace EvnoNex.ViewModels;

/// <summary>
/// Runs the survey of one form, question by question, from the "SurveyPage" route's query:
/// formFileName (template name), cleanup ("True": start anew), LoadBackup ("True": from the backup),
/// questionIndex (string or int) and ScannedBarcode (returned by the scanner page).
/// </summary>
public partial class SurveyViewModel : ObservableObject, IQueryAttributable
{
    /// <summary>
    /// One backup file for every form; AppSettings.BackedFormName records which template it belongs
    /// to.
    /// </summary>
    private static readonly string BackupPath = Path.Combine(DirectoryConst.AppDataDirectory, "FormBackup.json");

    private readonly IQuestionViewService _questionViewService = null!;
    private readonly IQuestionResultService _questionResultService = null!;
    private readonly IQuestionValidationService _questionValidationService = null!;
    private readonly IFormNavigationService _formNavigationService = null!;
    private readonly ISurveyStateService _surveyStateService = null!;
    private readonly ICollectionQuestionService _collectionQuestionService = null!;
    private readonly IFormTemplateRepository _formTemplateRepository = null!;
    private readonly IFileOperationService _fileOperationService = null!;
    private readonly IPermissionService _permissionService = null!;
    private readonly ILocationService _locationService = null!;
    private readonly IImageService _imageService = null!;
    private readonly IDeviceSettingsService _deviceSettingsService = null!;

    /// <summary>
    /// Kept so SaveBackup can record the template name next to the backup.
    /// </summary>
    private string _formFileName = string.Empty;
    /// <summary>
    /// Size of the current view cache; ResetViews disposes exactly this many slots before resizing.
    /// </summary>
    private int _viewCount;

    [ObservableProperty] private string _title = string.Empty;
    [ObservableProperty] private bool _finalizing;
    [ObservableProperty] private double _progress;
    [ObservableProperty] private string? _collectionDescription;
    [ObservableProperty] private bool _isInCollection;
    [ObservableProperty] private ContentView? _currentQuestionView;
    [ObservableProperty] private bool _answerInvalid;
    [ObservableProperty] private string? _validationMessage;
    [ObservableProperty] private bool _showSkipButton;
    [ObservableProperty] private bool _showRepeatButton;
    [ObservableProperty] private string _backBtnTxt = string.Empty;
    [ObservableProperty] private string _nextBtnTxt = string.Empty;
    [ObservableProperty] private Color? _nextBtnColor;
    [ObservableProperty] private QuestionModel? _currentQuestion;
    [ObservableProperty] private bool _isLoading;

    /// <summary>Used by the XAML of the pages and question views; replaced by the injected instance.</summary>
    public SurveyViewModel()
    {
    }

    public SurveyViewModel(
        IQuestionViewService questionViewService,
        IQuestionResultService questionResultService,
        IQuestionValidationService questionValidationService,
        IFormNavigationService formNavigationService,
        ISurveyStateService surveyStateService,
        ICollectionQuestionService collectionQuestionService,
        IFormTemplateRepository formTemplateRepository,
        IFileOperationService fileOperationService,
        IPermissionService permissionService,
        ILocationService locationService,
        IImageService imageService,
        IDeviceSettingsService deviceSettingsService)
    {
        _questionViewService = questionViewService;
        _questionResultService = questionResultService;
        _questionValidationService = questionValidationService;
        _formNavigationService = formNavigationService;
        _surveyStateService = surveyStateService;
        _collectionQuestionService = collectionQuestionService;
        _formTemplateRepository = formTemplateRepository;
        _fileOperationService = fileOperationService;
        _permissionService = permissionService;
        _locationService = locationService;
        _imageService = imageService;
        _deviceSettingsService = deviceSettingsService;
    }

    /// <summary>False while a view is busy (GPS averaging): next, back and leaving are refused.</summary>
    public bool CanNavigate { get; set; } = true;

    public int CurrentQuestionIndex => _formNavigationService.CurrentQuestionIndex;

    /// <summary>
    /// Valid only once ApplyQueryAttributes has initialized navigation.
    /// </summary>
    private Form SurveyForm => _formNavigationService.CurrentForm!;

    /// <summary>
    /// async void to satisfy the synchronous IQueryAttributable method; everything after the
    /// cleanup check sits in a try, so load errors are logged instead of escaping.
    /// </summary>
    public async void ApplyQueryAttributes(IDictionary<string, object> query)
    {
        // Queries meant for the scanner and image pages (which share this view model) carry no "cleanup".
        if (!query.TryGetValue("cleanup", out var cleanup))
            return;

        try
        {
            // questionIndex may arrive as a string or an int; both go through ToString. For
            // example, "3" and 3 both give 3, while a missing or unparsable value gives 0.
            var index = query.TryGetValue("questionIndex", out var value) && int.TryParse(value?.ToString(), out var i) ? i : 0;
            if (cleanup as string == "True")
            {
                // As with cleanup, only the string "True" counts.
                var fromBackup = query.TryGetValue("LoadBackup", out var loadBackup) && loadBackup as string == "True";
                // Without formFileName the name saved with the backup is reused, so a resumed
                // backup keeps its template name.
                _formFileName = query.TryGetValue("formFileName", out var name) ? (string)name : AppSettings.BackedFormName;
                // Whichever source is used, the form goes through ExpandCollectionQuestions before
                // navigation starts.
                var form = fromBackup ? await Form.LoadSavedFormAsync(BackupPath) : _formTemplateRepository.GetFormTemplate(_formFileName)!;
                // Set only once, so a resumed backup keeps its original creation time.
                form.CreatedTime ??= DateTime.Now;
                _collectionQuestionService.ExpandCollectionQuestions(form);
                // Views from any previous run are disposed and the cache is sized for the new list
                // before navigation points at the new form.
                ResetViews(form.Questions.Count);
                _formNavigationService.Initialize(form, index);
                // A backup resumed without an explicit index lets the navigation service find
                // where to continue.
                if (fromBackup && value == null)
                    _formNavigationService.FindCurrentQuestionIndex();
            }
            else
            {
                // Returning from a scanner or image page: the form stays the same and only the
                // index is restored.
                _formNavigationService.Initialize(SurveyForm, index);
                // The scanned code replaces the answer with a one-item list, which RestoreResult
                // then shows in the barcode view.
                if (query.TryGetValue("ScannedBarcode", out var barcode))
                    SurveyForm.Questions[index].Result = new ObservableCollection<string> { (string)barcode };
            }

            ShowQuestion();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Error loading the survey: {ex.Message}");
            CrashLogger.LogException(ex, "SurveyViewModel.ApplyQueryAttributes");
        }
    }

    /// <summary>The survey comes from the navigation query; coming back from the scanner or the image viewer keeps it.</summary>
    public void OnAppearing()
    {
    }

    public async Task OnBackAsync(bool saveBackup)
    {
        // Refused while a view is busy; with saveBackup false the page is left without writing the
        // backup.
        if (!CanNavigate)
            return;

        if (saveBackup && _formNavigationService.CurrentForm != null)
            SaveBackup();

        await Shell.Current.GoToAsync("..");
    }

    [RelayCommand]
    private Task Back() => OnBackAsync(true);

    public void GoToPreviousQuestion()
    {
        if (CanNavigate && _formNavigationService.NavigatePrevious())
            ShowQuestion();
    }

    public async Task GoToNextQuestion()
    {
        if (!CanNavigate || !Validate())
            return;

        // Entering a collection changes the question list, so all cached views are disposed and
        // the cache is resized before the question at the current index is shown.
        if (_collectionQuestionService.IsCollectionIntroduction(SurveyForm, CurrentQuestionIndex))
        {
            _collectionQuestionService.EnterCollection(SurveyForm, CurrentQuestionIndex);
            ResetViews(SurveyForm.Questions.Count);
        }
        else if (!_formNavigationService.NavigateNext())
        {
            // No next question means the last one was answered, so the survey finishes instead of
            // moving.
            await FinishAsync();
            return;
        }

        // The backup is written after every move forward, so resuming returns to the latest
        // position.
        SaveBackup();
        ShowQuestion();
    }

    [RelayCommand]
    private async Task SkipCollection()
    {
        // A negative index means nothing follows the skipped collection, so the survey finishes.
        var next = _collectionQuestionService.SkipCollection(SurveyForm, CurrentQuestionIndex);
        if (next < 0)
        {
            await FinishAsync();
            return;
        }

        // Initialize is used to jump straight to the returned index.
        _formNavigationService.Initialize(SurveyForm, next);
        SaveBackup();
        ShowQuestion();
    }

    [RelayCommand]
    private void RepeatCollection()
    {
        if (!Validate())
            return;

        // The question list changes, so the views are rebuilt before navigation jumps to the
        // returned index.
        var first = _collectionQuestionService.RepeatCollection(SurveyForm, CurrentQuestionIndex);
        ResetViews(SurveyForm.Questions.Count);
        _formNavigationService.Initialize(SurveyForm, first);
        SaveBackup();
        ShowQuestion();
    }

    /// <summary>
    /// Question views raise this with their new value, and the service stores it into
    /// CurrentQuestion.
    /// </summary>
    public void ResultChanged(object? sender, EventArgs e) =>
        _questionResultService.ProcessResultChange(CurrentQuestion!, sender!, e);

    /// <summary>
    /// Any permission other than location and camera, such as read_files, is treated as file
    /// access.
    /// </summary>
    public Task<bool> CheckAndAskPermission(NeededPermissions permission) => permission switch
    {
        NeededPermissions.location => _permissionService.CheckAndRequestLocationAsync(),
        NeededPermissions.camera => _permissionService.CheckAndRequestCameraAsync(),
        _ => _permissionService.CheckAndRequestFileAsync(),
    };

    /// <summary>
    /// Cached coordinates are accepted.
    /// </summary>
    public Task<Coordinates> GetLocation() => _locationService.GetCoordinates(TryWithCache: true);

    public Task SetPermissions() => _deviceSettingsService.OpenApplicationSettings();

    /// <summary>
    /// async void event handlers; AddPicture catches failures, so none escape the handler.
    /// </summary>
    public async void TakePicture(object sender, EventArgs e) => await AddPicture(_imageService.TakePictureWithCamera);

    public async void ChoosePicture(object sender, EventArgs e) => await AddPicture(_imageService.ChoosePictureByFileSelector);

    public void RemoveImage(string fileName)
    {
        // The cached file is deleted only when its path was actually in the answer.
        if (CurrentQuestion?.Result is ObservableCollection<string> paths && paths.Remove(fileName))
            _imageService.DeleteImageCache(fileName);
    }

    /// <summary>Moves the dragged choice of a rank question to the place of the choice it is dropped on.</summary>
    public void DragEventResult(object sender, DropEventArgs e)
    {
        // The drop target's text comes from the binding context of the Border holding the sender.
        // For example, with ranks [A, B, C], dropping C on A moves index 2 to 0, giving [C, A, B].
        if (CurrentQuestion?.Result is ObservableCollection<string> ranks
            && e.Data.Properties.TryGetValue("DraggedItem", out var dragged)
            && ((sender as Element)?.Parent as Border)?.BindingContext is string target)
        {
            ranks.Move(ranks.IndexOf((string)dragged), ranks.IndexOf(target));
        }
    }

    private async Task AddPicture(Func<Task<string?>> picture)
    {
        try
        {
            // A null path, or an answer that is not a string list, adds nothing.
            var path = await picture();
            if (path != null && CurrentQuestion?.Result is ObservableCollection<string> paths)
                paths.Add(path);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Error adding a picture: {ex.Message}");
        }
    }

    private bool Validate()
    {
        var validation = _questionValidationService.ValidateAnswer(CurrentQuestion);
        // The outcome goes both to this view model and to the shared state service.
        AnswerInvalid = _surveyStateService.IsAnswerInvalid = !validation.IsValid;
        ValidationMessage = validation.ErrorMessage;
        return validation.IsValid;
    }

    /// <summary>Shows the current question: CurrentQuestion first (the select views rebuild from it), then its view.</summary>
    private void ShowQuestion()
    {
        var index = CurrentQuestionIndex;
        var isLast = _formNavigationService.IsLastQuestion();
        CurrentQuestion = _formNavigationService.GetCurrentQuestion()!;
        CurrentQuestionView = _questionViewService.GetOrCreateQuestionView(index, CurrentQuestion, this);
        RestoreResult(CurrentQuestionView, CurrentQuestion.Result);

        Title = SurveyForm.Title;
        // Counts the shown question: index 4 of 20 questions gives 5 / 20 = 0.25.
        Progress = (index + 1d) / SurveyForm.Questions.Count;
        CollectionDescription = _collectionQuestionService.GetParentCollectionDescription(SurveyForm, index);
        IsInCollection = _collectionQuestionService.GetParentCollectionName(SurveyForm, index) != null;
        // Skipping is offered only on a collection introduction that is not required.
        ShowSkipButton = _collectionQuestionService.IsCollectionIntroduction(SurveyForm, index) && !CurrentQuestion.Required;
        ShowRepeatButton = _collectionQuestionService.IsLastNestedQuestionInCollection(SurveyForm, index);
        BackBtnTxt = _surveyStateService.GetBackButtonText(_formNavigationService.IsFirstQuestion());
        NextBtnTxt = _surveyStateService.GetNextButtonText(isLast);
        NextBtnColor = _surveyStateService.GetNextButtonColor(isLast);
        // Every newly shown question starts without a validation error.
        AnswerInvalid = _surveyStateService.IsAnswerInvalid = false;
        ValidationMessage = null;
    }

    /// <summary>Shows a stored answer in its view (the select and stem views read it themselves).</summary>
    internal static void RestoreResult(ContentView view, object? result)
    {
        // Each case matches only when the stored result has the type its view expects, so a
        // missing or mismatched result leaves the view as created. The location view is the
        // exception: it is handed even a null result.
        switch (view)
        {
            case TextQuestion text when result is string value: text.ChangeResult(value); break;
            case IntegerQuestion integer when result is string value: integer.ChangeResult(value); break;
            case DecimalQuestion number when result is string value: number.ChangeResult(value); break;
            case DateQuestion date when result is string value: date.ChangeResult(value); break;
            case EnumerationQuestion enumeration when result is ObservableCollection<int> counts: enumeration.ChangeResult(counts); break;
            case SliderQuestion slider when result != null: slider.ChangeResult(result); break;
            case LocationQuestion location: location.ChangeResult(result); break;
            // The returned tasks are discarded, so image and barcode views may finish loading
            // after ShowQuestion returns.
            case ImageQuestion image when result is ObservableCollection<string> paths: _ = image.ChangeResult(paths); break;
            case BarcodeQuestion barcode when result is ObservableCollection<string> codes: _ = barcode.ChangeResult(codes); break;
        }
    }

    /// <summary>Forgets the views of the previous question list (the select views listen to this view model).</summary>
    private void ResetViews(int questionCount)
    {
        // Disposes the slots of the previous cache size, then records the new size.
        for (var i = 0; i < _viewCount; i++)
            (_questionViewService.GetCachedQuestionView(i) as IDisposable)?.Dispose();
        _questionViewService.InitializeCache(_viewCount = questionCount);
    }

    private void SaveBackup()
    {
        try
        {
            // Written synchronously on every move; a failure is only logged, and the survey goes
            // on without a fresh backup.
            File.WriteAllText(BackupPath, Serialize(SurveyForm));
            AppSettings.SavedBackup = true;
            AppSettings.BackedFormName = _formFileName;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Error saving the backup form: {ex.Message}");
        }
    }

    /// <summary>Saves the filled form where FilledFormRepository reads it, its photos moved to app data, and leaves.</summary>
    private async Task FinishAsync()
    {
        Finalizing = _surveyStateService.IsFinalizing = true;
        try
        {
            var form = SurveyForm;
            // Joins the results of the identifier questions with "_", then replaces characters not
            // allowed in file names. For example, results "A12" and "Nord/3" give "A12_Nord_3"
            // where "/" is invalid.
            var id = FileNamePart(string.Join("_", form.Questions.Where(q => q.Identifier && q.Result != null).Select(q => q.Result)));
            if (id.Length == 0)
                id = Guid.NewGuid().ToString("N")[..8];

            // Image answers move from the cache into the app-data folder for this id; a null from
            // the move keeps the old path.
            foreach (var question in form.Questions.Where(q => q.Type == QuestionType.Image.ToStringValue()))
            {
                if (question.Result is not ObservableCollection<string> paths)
                    continue;
                for (var i = 0; i < paths.Count; i++)
                    paths[i] = await _imageService.MoveImageFromCacheToAppData(paths[i], id) ?? paths[i];
            }

            // UTC and the invariant culture, so the date part of the name does not depend on the
            // device's culture or time zone.
            var date = DateTime.UtcNow.ToString("yyyy-MM-dd_HH:mm:ss", CultureInfo.InvariantCulture);
            Directory.CreateDirectory(DirectoryConst.FilledDirectory);
            await File.WriteAllTextAsync(Path.Combine(DirectoryConst.FilledDirectory, $"EvnoNex_ID-{id}-TYPE-{FileNamePart(form.Title)}-DATE-{date}-UP-0.json"), Serialize(form));
            // Reached only after the filled form is written; if writing fails, the catch skips
            // this and the backup survives.
            _fileOperationService.DeleteBackupForm();
            // "../SummaryPage" pops the survey page and opens the summary with the same form
            // object.
            await Shell.Current.GoToAsync("../SummaryPage", new Dictionary<string, object> { ["Form"] = form });
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Error saving the filled form: {ex.Message}");
            CrashLogger.LogException(ex, "SurveyViewModel.FinishAsync");
        }
        finally
        {
            // Cleared in finally, so a failed save does not leave the page stuck in the finalizing
            // state.
            Finalizing = _surveyStateService.IsFinalizing = false;
        }
    }

    /// <summary>The text without the characters file names refuse, as FormTemplateRepository names templates.</summary>
    private static string FileNamePart(string text) => string.Join("_", text.Split(Path.GetInvalidFileNameChars()));

    /// <summary>The shape FilledFormRepository, FileOperationService and Form.LoadSavedFormAsync read.</summary>
    internal static string Serialize(Form form) => JsonSerializer.Serialize(new { form }, QuestionModel.JsonOptions);
}

/*
 * Review screen for a saved filled form. ApplyQueryAttributes only records the FilledForm.
 * OnAppearing re-reads its file from the filled directory, fills the header times, groups the
 * answerable questions and sets Form last. EditAnswer hands that same Form object and one question
 * to EditAnswerPage, which writes the edited form back to its file.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EvnoNex.Helpers;
using EvnoNex.Models;
using EvnoNex.Resources.Constant;

namespace EvnoNex.ViewModels;

/// <summary>
/// Review of a saved filled form (the "FilledForm" of the route's query): its header, its questions grouped,
/// and the answers' edit buttons unless the form was uploaded. Loaded each time the page appears.
/// </summary>
public partial class EditFormViewModel : ObservableObject, IQueryAttributable
{
    private const string TimeFormat = "yyyy-MM-dd HH:mm";

    private FilledForm? _filledForm;

    [ObservableProperty] private Form? _form;
    [ObservableProperty] private bool _canEditForm;
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private string _createdTime = string.Empty;
    [ObservableProperty] private string _finishedTime = string.Empty;
    [ObservableProperty] private bool _updated;
    [ObservableProperty] private string _updatedTime = string.Empty;
    [ObservableProperty] private List<QuestionGroupItem> _questionGroups = new();

    /// <summary>The form's own questions (no description), or one instance of a collection.</summary>
    public sealed record QuestionGroupItem(string? CollectionDescription, List<QuestionModel> Questions)
    {
        public bool IsCollection => CollectionDescription != null;
    }

    public void ApplyQueryAttributes(IDictionary<string, object> query)
    {
        if (query.TryGetValue("FilledForm", out var filledForm))
            _filledForm = (FilledForm)filledForm;
    }

    public async Task OnAppearing()
    {
        // Without a FilledForm from the query nothing loads and the page stays empty.
        if (_filledForm == null)
            return;

        IsLoading = true;
        try
        {
            // Re-read on every appearance, so an answer saved on EditAnswerPage shows when the
            // user returns.
            var form = await Form.LoadSavedFormAsync(Path.Combine(DirectoryConst.FilledDirectory, _filledForm.FullFilename));
            CanEditForm = !_filledForm.IsUploaded;
            CreatedTime = form.CreatedTime?.ToString(TimeFormat) ?? string.Empty;
            FinishedTime = _filledForm.Time;
            Updated = form.UpdatedTime != null;
            UpdatedTime = form.UpdatedTime?.ToString(TimeFormat) ?? string.Empty;
            QuestionGroups = Group(form);
            Form = form;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Error loading the filled form: {ex.Message}");
            CrashLogger.LogException(ex, "EditFormViewModel.OnAppearing");
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private Task Back() => Shell.Current.GoToAsync("..");

    /// <summary>
    /// Form! relies on OnAppearing having loaded the form; EditAnswerPage saves into this same
    /// object.
    /// </summary>
    public Task EditAnswer(QuestionModel question) =>
        Shell.Current.GoToAsync("EditAnswerPage", new Dictionary<string, object> { ["Form"] = Form!, ["Question"] = question });

    /// <summary>Answerable questions in order, a group per run of the form's own questions or of one collection instance.</summary>
    private static List<QuestionGroupItem> Group(Form form)
    {
        var groups = new List<QuestionGroupItem>();
        (string? Parent, int Instance)? current = null;
        foreach (var question in form.Questions.Where(q => q.IsAnswerable()))
        {
            var key = (Parent: question.GetExtensionValue<string>("_collectionParent"), Instance: question.GetExtensionValue<int>("_collectionInstance"));
            // A new group starts whenever the (parent, instance) pair changes. For example, own
            // questions A, B, then collection X instance 0 with C, D, then instance 1 with E give
            // three groups: [A, B], X [C, D] and X [E]. Own questions appearing again after a
            // collection start a group of their own.
            if (key != current)
                groups.Add(new QuestionGroupItem(key.Parent == null ? null : question.GetExtensionValue<string>("_collectionParentDescription"), new()));
            groups[^1].Questions.Add(question);
            current = key;
        }
        return groups;
    }
}

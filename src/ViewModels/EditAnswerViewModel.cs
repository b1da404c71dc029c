using CommunityToolkit.Mvvm.ComponentModel;
using EvnoNex.Helpers;
using EvnoNex.Models;
using EvnoNex.Services.Interfaces;
using Microsoft.Extensions.DependencyInjection;

namespace EvnoNex.ViewModels;

/// <summary>
/// Edits one answer ("Question" of the "Form" in the route's query) through the survey's question view, then saves
/// the form back into its file, marked edited. The view works on a survey view model of its own.
/// </summary>
public partial class EditAnswerViewModel : ObservableObject, IQueryAttributable
{
    private readonly IServiceProvider _services = null!;
    private readonly IQuestionFactory _questionFactory = null!;
    private readonly IQuestionResultService _questionResultService = null!;
    private readonly IQuestionValidationService _questionValidationService = null!;

    private Form _form = null!;
    private QuestionModel _question = null!;
    private object? _originalResult;

    [ObservableProperty] private ContentView? _questionView;
    [ObservableProperty] private bool _isInvalid;
    [ObservableProperty] private string? _validationMessage;

    /// <summary>Used by the page's XAML; replaced by the injected instance.</summary>
    public EditAnswerViewModel()
    {
    }

    public EditAnswerViewModel(IServiceProvider services, IQuestionFactory questionFactory,
        IQuestionResultService questionResultService, IQuestionValidationService questionValidationService)
    {
        _services = services;
        _questionFactory = questionFactory;
        _questionResultService = questionResultService;
        _questionValidationService = questionValidationService;
    }

    public void ApplyQueryAttributes(IDictionary<string, object> query)
    {
        _form = (Form)query["Form"];
        _question = (QuestionModel)query["Question"];
        _originalResult = _question.Clone().Result;
        IsInvalid = false;
        ValidationMessage = null;

        var survey = ActivatorUtilities.CreateInstance<SurveyViewModel>(_services);
        survey.CurrentQuestion = _question;
        _questionResultService.PreprocessQuestion(_question);
        QuestionView = _questionFactory.CreateQuestionView(_question.Type, survey, _question);
        SurveyViewModel.RestoreResult(QuestionView, _question.Result);
    }

    /// <summary>Puts the answer back as it was.</summary>
    public void CancelEdit()
    {
        _question.Result = _originalResult;
        (QuestionView as IDisposable)?.Dispose();
    }

    public static Task GoBackToEditFormPage() => Shell.Current.GoToAsync("..");

    /// <summary>Refuses an invalid answer with its message; saves a valid one into the form's file and goes back.</summary>
    public async Task ConfirmEdit()
    {
        var validation = _questionValidationService.ValidateAnswer(_question);
        IsInvalid = !validation.IsValid;
        ValidationMessage = validation.ErrorMessage;
        if (IsInvalid)
            return;

        try
        {
            _form.UpdatedTime = DateTime.Now;
            await File.WriteAllTextAsync(_form.FileName!, SurveyViewModel.Serialize(_form));
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Error saving the edited answer: {ex.Message}");
            CrashLogger.LogException(ex, "EditAnswerViewModel.ConfirmEdit");
            return;
        }

        (QuestionView as IDisposable)?.Dispose();
        await GoBackToEditFormPage();
    }
}

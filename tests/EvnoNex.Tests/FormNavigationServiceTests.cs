/*
 * These tests check FormNavigationService's index bounds and its resume position, and
 * SurveyStateService's required flag. They run on a three-question text form built in code.
 */
using EvnoNex.Models;
using EvnoNex.Services;

namespace EvnoNex.Tests;

public class FormNavigationServiceTests
{
    private static Form ThreeQuestions() => new()
    {
        Questions = { new() { Name = "a", Type = "text" }, new() { Name = "b", Type = "text" }, new() { Name = "c", Type = "text" } }
    };

    [Fact]
    public void Next_and_back_stop_at_the_ends()
    {
        var navigation = new FormNavigationService();
        // A start index past the end is clamped to the last index, 2.
        navigation.Initialize(ThreeQuestions(), startIndex: 10);
        Assert.Equal(2, navigation.CurrentQuestionIndex);
        Assert.True(navigation.IsLastQuestion());
        // At the last question NavigateNext returns false and stays there, just as
        // NavigatePrevious does at index 0.
        Assert.False(navigation.NavigateNext());

        Assert.True(navigation.NavigatePrevious());
        Assert.True(navigation.NavigatePrevious());
        Assert.True(navigation.IsFirstQuestion());
        Assert.False(navigation.NavigatePrevious());
        Assert.Equal("a", navigation.GetCurrentQuestion()!.Name);
    }

    [Fact]
    public void Resuming_goes_to_the_last_answered_question()
    {
        var form = ThreeQuestions();
        form.Questions[1].Result = "done";
        var navigation = new FormNavigationService();
        navigation.Initialize(form);

        // Resuming moves to the answered question, the middle one at index 1, from which Next is
        // still possible.
        navigation.FindCurrentQuestionIndex();

        Assert.Equal(1, navigation.CurrentQuestionIndex);
        Assert.True(navigation.CanNavigateNext());
    }

    [Fact]
    public void The_survey_state_reports_whether_the_question_is_required()
    {
        var state = new SurveyStateService();
        state.UpdateCurrentQuestionRequiredState(new QuestionModel { Required = true });
        Assert.True(state.IsCurrentQuestionRequired);
        state.UpdateCurrentQuestionRequiredState(new QuestionModel());
        Assert.False(state.IsCurrentQuestionRequired);
    }
}

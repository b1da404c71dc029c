/*
 * Checks that a required question is validated by the rule for its type, using one table of
 * answers and the localized message each one must give. Each row is run through ValidateAnswer,
 * and IsAnswerInvalid must agree with its IsValid. A second test covers optional questions,
 * introduction questions and a null question.
 */
using System.Collections.ObjectModel;
using EvnoNex.Models;
using EvnoNex.Resources.Localization;
using EvnoNex.Services;

namespace EvnoNex.Tests;

public class QuestionValidationServiceTests
{
    /// <summary>
    /// A new service for each test instance; the validator is used with no set-up.
    /// </summary>
    private readonly QuestionValidationService _service = new();

    /// <summary>
    /// Each row holds a question type, the answer to test and the expected message, where null
    /// means valid. Whitespace-only text counts as empty. "1.5" is an invalid integer, while a
    /// twenty-digit number gets the too-large message instead. A location with only an altitude is
    /// empty, and a stem with a species but no diameter is refused. A null date passes, and an
    /// unknown type gets the generic message.
    /// </summary>
    public static TheoryData<string, object?, string?> Answers => new()
    {
        { "text", "  ", AppResources.ValidationErrorTextEmpty },
        { "text", "Érablière", null },
        { "select_one", null, AppResources.ValidationErrorSelectOneEmpty },
        { "select_multiple", new ObservableCollection<string>(), AppResources.ValidationErrorSelectMultipleEmpty },
        { "select_multiple", new ObservableCollection<string> { "A" }, null },
        { "decimal", "", AppResources.ValidationErrorDecimalEmpty },
        { "decimal", "abc", AppResources.ValidationErrorDecimalInvalid },
        { "decimal", "12.5", null },
        { "integer", null, AppResources.ValidationErrorIntegerEmpty },
        { "integer", "1.5", AppResources.ValidationErrorIntegerInvalid },
        { "integer", "99999999999999999999", AppResources.ValidationErrorIntegerTooLarge },
        { "integer", "-42", null },
        { "image", new ObservableCollection<string>(), AppResources.ValidationErrorImageEmpty },
        { "barcode", new ObservableCollection<string> { "" }, AppResources.ValidationErrorBarcodeEmpty },
        { "location", new Coordinates { Altitude = 120 }, AppResources.ValidationErrorLocationEmpty },
        { "location", new Coordinates { Latitude = 46.8, Longitude = -71.2 }, null },
        { "enumeration", new ObservableCollection<int>(), AppResources.ValidationErrorEnumerationEmpty },
        { "commercial_stem", new List<CommercialStemEntry>(), AppResources.ValidationErrorCommercialStemEmpty },
        { "commercial_stem", new List<CommercialStemEntry> { new() { Species = "ERS" } }, AppResources.ValidationErrorStemMissingEssenceOrDhp },
        { "commercial_stem", new List<CommercialStemEntry> { new() { Species = "ERS", Diameter = 24 } }, null },
        { "date", null, null },
        { "unknown_type", "x", AppResources.ValidationErrorGeneric },
    };

    [Theory]
    [MemberData(nameof(Answers))]
    public void Required_answer_is_checked_by_its_type(string type, object? result, string? expectedMessage)
    {
        // Required is set so that the type rules apply; without it every answer passes, as the
        // second test shows.
        var question = new QuestionModel { Type = type, Required = true, Result = result };

        var validation = _service.ValidateAnswer(question);

        // A null expected message means the answer must be valid, so the same value drives all
        // three checks.
        Assert.Equal(expectedMessage == null, validation.IsValid);
        Assert.Equal(expectedMessage, validation.ErrorMessage);
        Assert.Equal(expectedMessage != null, _service.IsAnswerInvalid(question));
    }

    [Fact]
    public void Optional_and_unanswerable_questions_are_always_valid()
    {
        // An optional question is valid even with no answer at all.
        Assert.True(_service.ValidateAnswer(new QuestionModel { Type = "text", Required = false }).IsValid);
        // A collection_introduction question is valid even when marked required.
        Assert.True(_service.ValidateAnswer(new QuestionModel { Type = "collection_introduction", Required = true }).IsValid);
        // A null question is never valid, and IsAnswerInvalid reports it as invalid.
        Assert.False(_service.ValidateAnswer(null).IsValid);
        Assert.True(_service.IsAnswerInvalid(null));
    }
}

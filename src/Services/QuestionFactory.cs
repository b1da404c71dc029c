/*
 * Builds the on-screen view for a survey question from its type string. A type of CommercialStem
 * is checked first and built with the injected IPS service. Every other type is looked up in a
 * shared static table of creator functions. A type with no entry in the table gets an
 * InvalidQuestion view. Each creator receives the view model as an object and casts it back
 * through ValidateViewModel before constructing its view.
 */
using EvnoNex.Models;
using EvnoNex.Services.Interfaces;
using EvnoNex.Resources.Enums;
using EvnoNex.ViewModels;
using EvnoNex.Views.Questions;

namespace EvnoNex.Services;

public class QuestionFactory : IQuestionFactory
{
    private readonly IIpsService _ipsService;

    public QuestionFactory(IIpsService ipsService)
    {
        _ipsService = ipsService;
    }

    /// <summary>
    /// Lazy builds the table once, on the first lookup, and all factory instances then share it.
    /// Keys are the QuestionType string values. A repeated key would make the collection
    /// initializer throw when the table is first built.
    /// </summary>
    private static readonly Lazy<Dictionary<string, Func<object, QuestionModel, ContentView>>> _questionCreators =
        new Lazy<Dictionary<string, Func<object, QuestionModel, ContentView>>>(() => new()
        {
            { QuestionType.Invalid.ToStringValue(), CreateInvalidQuestion },
            { QuestionType.SelectOne.ToStringValue(), CreateSelectOneQuestion },
            { QuestionType.SelectMultiple.ToStringValue(), CreateSelectMultipleQuestion },
            { QuestionType.Rank.ToStringValue(), CreateRankQuestion },
            { QuestionType.Text.ToStringValue(), CreateTextQuestion },
            { QuestionType.Decimal.ToStringValue(), CreateDecimalQuestion },
            { QuestionType.Integer.ToStringValue(), CreateIntegerQuestion },
            { QuestionType.Date.ToStringValue(), CreateDateQuestion },
            { QuestionType.Barcode.ToStringValue(), CreateBarcodeQuestion },
            { QuestionType.Image.ToStringValue(), CreateImageQuestion },
            { QuestionType.Location.ToStringValue(), CreateLocationQuestion },
            { QuestionType.Slider.ToStringValue(), CreateSliderQuestion },
            { QuestionType.Enumeration.ToStringValue(), CreateEnumerationQuestion },
            { QuestionType.CollectionIntroduction.ToStringValue(), CreateCollectionIntroductionQuestion },
        });

    public ContentView CreateQuestionView(string questionType, SurveyViewModel viewModel, QuestionModel question)
    {
        // Check for CommercialStem first since it has special requirements
        if (questionType == QuestionType.CommercialStem.ToStringValue())
        {
            // The table holds only static creators, which cannot reach the instance field
            // _ipsService, so this type is handled before the lookup.
            return new CommercialStemQuestion(viewModel, question, _ipsService);
        }

        // Regular questions use the dictionary
        if (_questionCreators.Value.TryGetValue(questionType, out var creator))
        {
            // The creator is passed viewModel as an object, but it is already a SurveyViewModel
            // here, so the cast in ValidateViewModel succeeds.
            return creator(viewModel, question);
        }

        // Reached for any type string not in the table. A null questionType never gets here,
        // because TryGetValue throws ArgumentNullException for a null key.
        return new InvalidQuestion(viewModel);
    }

    // Helper methods for creating specific question types

    private static SurveyViewModel ValidateViewModel(object vm)
    {
        // The as cast gives null both for a null argument and for any other type, and either case
        // ends in ArgumentException.
        return vm as SurveyViewModel ?? throw new ArgumentException("Invalid ViewModel type");
    }

    private static ContentView CreateInvalidQuestion(object vm, QuestionModel q) =>
        new InvalidQuestion(ValidateViewModel(vm));
    private static ContentView CreateSelectOneQuestion(object vm, QuestionModel q) =>
        new SelectOneQuestion(ValidateViewModel(vm));
    private static ContentView CreateSelectMultipleQuestion(object vm, QuestionModel q) =>
        new SelectMultipleQuestion(ValidateViewModel(vm));
    private static ContentView CreateRankQuestion(object vm, QuestionModel q) =>
        new RankQuestion(ValidateViewModel(vm));
    private static ContentView CreateTextQuestion(object vm, QuestionModel q) =>
        new TextQuestion(ValidateViewModel(vm));
    private static ContentView CreateDecimalQuestion(object vm, QuestionModel q) =>
        new DecimalQuestion(ValidateViewModel(vm));
    private static ContentView CreateIntegerQuestion(object vm, QuestionModel q) =>
        new IntegerQuestion(ValidateViewModel(vm));
    private static ContentView CreateDateQuestion(object vm, QuestionModel q) =>
        new DateQuestion(ValidateViewModel(vm));
    private static ContentView CreateBarcodeQuestion(object vm, QuestionModel q) =>
        new BarcodeQuestion(ValidateViewModel(vm));
    private static ContentView CreateImageQuestion(object vm, QuestionModel q) =>
        new ImageQuestion(ValidateViewModel(vm));
    private static ContentView CreateLocationQuestion(object vm, QuestionModel q) =>
        new LocationQuestion(ValidateViewModel(vm));
    /// <summary>
    /// Only the Slider and CollectionIntroduction views are given the QuestionModel. The other
    /// creators ignore q.
    /// </summary>
    private static ContentView CreateSliderQuestion(object vm, QuestionModel q) =>
        new SliderQuestion(ValidateViewModel(vm), q);
    private static ContentView CreateEnumerationQuestion(object vm, QuestionModel q) =>
        new EnumerationQuestion(ValidateViewModel(vm));
    private static ContentView CreateCollectionIntroductionQuestion(object vm, QuestionModel q) =>
        new CollectionIntroductionQuestion(ValidateViewModel(vm), q);
}

/*
 * Decides whether a survey question's answer is acceptable, choosing a rule by the question's type
 * string. Two lookup tables hold the per-type rules: one returns a bool that is true when the
 * answer is invalid, the other returns a ValidationResult carrying a localized message. Both
 * public methods check in the same order: a null question fails, an unanswerable or optional
 * question passes, and only then is the table consulted, with unknown types failing. The two
 * tables are written separately, so a rule change in one has to be mirrored in the other to keep
 * them in step.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using EvnoNex.Models;
using EvnoNex.Resources.Enums;
using EvnoNex.Resources.Localization;
using EvnoNex.Services.Interfaces;
using System.Text.RegularExpressions;

namespace EvnoNex.Services
{
    public class QuestionValidationService : IQuestionValidationService
    {
        /// <summary>
        /// Each entry returns true when the answer should block the user. Lazy builds the
        /// dictionary once, on first use, and shares it across all instances. Keys come from
        /// QuestionType.ToStringValue, so they must equal the Type strings stored on QuestionModel.
        /// For example, a Location answer at exactly 0,0 counts as missing, and a CommercialStem
        /// list fails if any entry lacks a Species or a Diameter.
        /// </summary>
        private static readonly Lazy<Dictionary<string, Func<QuestionModel, bool>>> _answerValidationHandlers =
            new(() => new Dictionary<string, Func<QuestionModel, bool>>
            {
                [QuestionType.Invalid.ToStringValue()] = q => false,
                [QuestionType.SelectOne.ToStringValue()] = q => string.IsNullOrWhiteSpace(q.Result?.ToString() ?? string.Empty),
                [QuestionType.SelectMultiple.ToStringValue()] = q => (q.Result as ObservableCollection<string>) is not { Count: > 0 } || string.IsNullOrWhiteSpace((q.Result as ObservableCollection<string>)?.FirstOrDefault()),
                [QuestionType.Text.ToStringValue()] = q => string.IsNullOrWhiteSpace(q.Result?.ToString() ?? string.Empty),
                [QuestionType.Decimal.ToStringValue()] = q => !float.TryParse(q.Result?.ToString(), out _),
                [QuestionType.Integer.ToStringValue()] = q => q.Result is null || !long.TryParse(q.Result.ToString(), out _),
                [QuestionType.Date.ToStringValue()] = q => false,
                [QuestionType.Rank.ToStringValue()] = q => false,
                [QuestionType.Image.ToStringValue()] = q => (q.Result as ObservableCollection<string>) is not { Count: > 0 },
                [QuestionType.Barcode.ToStringValue()] = q => (q.Result as ObservableCollection<string>) is not { Count: > 0 } || string.IsNullOrWhiteSpace((q.Result as ObservableCollection<string>)?.FirstOrDefault()),
                [QuestionType.Location.ToStringValue()] = q => q.Result is not Coordinates coordinates || (coordinates.Longitude == 0 && coordinates.Latitude == 0),
                [QuestionType.Slider.ToStringValue()] = q => false,
                [QuestionType.Enumeration.ToStringValue()] = q => q.Result is not ObservableCollection<int> { Count: > 0 },
                [QuestionType.CommercialStem.ToStringValue()] = q => q.Result is not List<CommercialStemEntry> { Count: > 0 } || ((List<CommercialStemEntry>)q.Result).Any(s => s.Species == null || !s.Diameter.HasValue),
                [QuestionType.CollectionIntroduction.ToStringValue()] = q => false
            });

        /// <summary>
        /// Mirrors the bool table but returns Valid, or Invalid with a message specific to the
        /// type. The Invalid, Date, Rank, Slider and CollectionIntroduction types have no answer
        /// check, so they always come back Valid.
        /// </summary>
        private static readonly Lazy<Dictionary<string, Func<QuestionModel, ValidationResult>>> _validationResultHandlers =
            new(() => new Dictionary<string, Func<QuestionModel, ValidationResult>>
            {
                [QuestionType.Invalid.ToStringValue()] = q => ValidationResult.Valid(),
                [QuestionType.SelectOne.ToStringValue()] = q => string.IsNullOrWhiteSpace(q.Result?.ToString() ?? string.Empty)
                    ? ValidationResult.Invalid(AppResources.ValidationErrorSelectOneEmpty)
                    : ValidationResult.Valid(),
                [QuestionType.SelectMultiple.ToStringValue()] = q => (q.Result as ObservableCollection<string>) is not { Count: > 0 } || string.IsNullOrWhiteSpace((q.Result as ObservableCollection<string>)?.FirstOrDefault())
                    ? ValidationResult.Invalid(AppResources.ValidationErrorSelectMultipleEmpty)
                    : ValidationResult.Valid(),
                [QuestionType.Text.ToStringValue()] = q => string.IsNullOrWhiteSpace(q.Result?.ToString() ?? string.Empty)
                    ? ValidationResult.Invalid(AppResources.ValidationErrorTextEmpty)
                    : ValidationResult.Valid(),
                [QuestionType.Decimal.ToStringValue()] = q =>
                {
                    // A null Result becomes a null string, which the next check reports as empty
                    // rather than malformed.
                    var decimalString = q.Result?.ToString();
                    if (string.IsNullOrWhiteSpace(decimalString))
                        return ValidationResult.Invalid(AppResources.ValidationErrorDecimalEmpty);
                    // float.TryParse reads the text with the current culture's number format, so
                    // which separators are accepted depends on the device settings.
                    if (!float.TryParse(decimalString, out _))
                        return ValidationResult.Invalid(AppResources.ValidationErrorDecimalInvalid);
                    return ValidationResult.Valid();
                },
                [QuestionType.Integer.ToStringValue()] = q =>
                {
                    // A null answer and a blank answer share the same "empty" message.
                    if (q.Result is null)
                        return ValidationResult.Invalid(AppResources.ValidationErrorIntegerEmpty);

                    var numberString = q.Result.ToString();
                    if (string.IsNullOrWhiteSpace(numberString))
                        return ValidationResult.Invalid(AppResources.ValidationErrorIntegerEmpty);

                    // After trimming, the pattern allows one optional sign followed by digits.
                    // Text such as "12.0" or "1e3" therefore gets the invalid-format message here
                    // and never reaches the range check.
                    if (!Regex.IsMatch(numberString.Trim(), @"^[+-]?\d+$"))
                        return ValidationResult.Invalid(AppResources.ValidationErrorIntegerInvalid);

                    // Text that passed the pattern but still fails to parse is reported as too
                    // large. For example, "9223372036854775808" is one past long.MaxValue.
                    if (!long.TryParse(numberString, out _))
                        return ValidationResult.Invalid(AppResources.ValidationErrorIntegerTooLarge);

                    return ValidationResult.Valid();
                },
                [QuestionType.Date.ToStringValue()] = q => ValidationResult.Valid(),
                [QuestionType.Rank.ToStringValue()] = q => ValidationResult.Valid(),
                [QuestionType.Image.ToStringValue()] = q => (q.Result as ObservableCollection<string>) is not { Count: > 0 }
                    ? ValidationResult.Invalid(AppResources.ValidationErrorImageEmpty)
                    : ValidationResult.Valid(),
                [QuestionType.Barcode.ToStringValue()] = q => (q.Result as ObservableCollection<string>) is not { Count: > 0 } || string.IsNullOrWhiteSpace((q.Result as ObservableCollection<string>)?.FirstOrDefault())
                    ? ValidationResult.Invalid(AppResources.ValidationErrorBarcodeEmpty)
                    : ValidationResult.Valid(),
                [QuestionType.Location.ToStringValue()] = q => q.Result is Coordinates coordinates && (coordinates.Longitude != 0 || coordinates.Latitude != 0)
                    ? ValidationResult.Valid()
                    : ValidationResult.Invalid(AppResources.ValidationErrorLocationEmpty),
                [QuestionType.Slider.ToStringValue()] = q => ValidationResult.Valid(),
                [QuestionType.Enumeration.ToStringValue()] = q => q.Result is not ObservableCollection<int> { Count: > 0 }
                    ? ValidationResult.Invalid(AppResources.ValidationErrorEnumerationEmpty)
                    : ValidationResult.Valid(),
                [QuestionType.CommercialStem.ToStringValue()] = q => q.Result is not List<CommercialStemEntry> { Count: > 0 }
                    ? ValidationResult.Invalid(AppResources.ValidationErrorCommercialStemEmpty)
                    : ((List<CommercialStemEntry>)q.Result).Any(s => s.Species == null || !s.Diameter.HasValue)
                        ? ValidationResult.Invalid(AppResources.ValidationErrorStemMissingEssenceOrDhp)
                        : ValidationResult.Valid(),
                [QuestionType.CollectionIntroduction.ToStringValue()] = q => ValidationResult.Valid()
            });

        /// <summary>
        /// Returns true when the answer should stop navigation. A null question counts as invalid,
        /// unanswerable and non-required questions never do, and otherwise the bool rule for the
        /// question's type decides.
        /// </summary>
        public bool IsAnswerInvalid(QuestionModel? question)
        {
            if (question == null)
                return true;

            // Nicht beantwortbare Fragen sind immer gültig
            if (!question.IsAnswerable())
                return false;

            // Wenn die Frage nicht als Pflichtfrage markiert ist, kann der Benutzer sie überspringen
            if (!question.Required)
                return false;

            // A type string with no entry in the table is reported as invalid.
            return _answerValidationHandlers.Value.TryGetValue(question.Type, out var validationHandler)
                ? validationHandler(question)
                : true; // Unbekannte Typen als ungültig behandeln
        }

        /// <summary>
        /// Uses the same gating order as IsAnswerInvalid, but returns a result whose message
        /// explains why the answer failed.
        /// </summary>
        public ValidationResult ValidateAnswer(QuestionModel? question)
        {
            if (question == null)
                return ValidationResult.Invalid(AppResources.ValidationErrorGeneric);

            // Nicht beantwortbare Fragen sind immer gültig
            if (!question.IsAnswerable())
                return ValidationResult.Valid();

            // Wenn die Frage nicht als Pflichtfrage markiert ist, kann der Benutzer sie überspringen
            if (!question.Required)
                return ValidationResult.Valid();

            if (_validationResultHandlers.Value.TryGetValue(question.Type, out var validationResultHandler))
                return validationResultHandler(question);

            // An unknown type gets the same generic error message as a null question.
            return ValidationResult.Invalid(AppResources.ValidationErrorGeneric);
        }
    }
}

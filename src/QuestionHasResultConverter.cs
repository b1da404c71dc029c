using EvnoNex.Models;
using EvnoNex.Resources.Enums;
using Microsoft.Maui.Controls;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;

namespace EvnoNex.Resources.Converters
{
    /// <summary>
    /// MAUI value converter that determines if a <see cref="QuestionModel"/> has a valid answer or result.
    /// This is used for UI logic such as enabling/disabling controls based on answer presence.
    /// Supports both boolean and parameter-based logic (e.g., "invert").
    /// </summary>
    public class QuestionHasResultConverter : IValueConverter
    {
        /// <summary>
        /// Converts the <paramref name="value"/> (expected to be a <see cref="QuestionModel"/>) into a boolean indicating whether the question has a result.
        /// </summary>
        /// <param name="value">The value to convert. Should be a <see cref="QuestionModel"/>.</param>
        /// <param name="targetType">The target type of the conversion (ignored).</param>
        /// <param name="parameter">Converter parameter. Pass "invert" to reverse the result.</param>
        /// <param name="culture">The culture info (ignored).</param>
        /// <returns>
        /// <c>true</c> if the question has a result (or if the result is not empty);
        /// <c>false</c> otherwise.
        /// </returns>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Support "invert" parameter
            bool invert = parameter is string str && str.Equals("invert", StringComparison.OrdinalIgnoreCase);

            // If value is not QuestionModel, use fallback logic and apply invert
            if (value is not QuestionModel question || question.Result == null)
                return invert;

            // Type holds the string form produced by ToStringValue, so each arm compares strings.
            // An arm is false when Result has a different runtime type than expected. Enumeration
            // needs at least one positive count, so all zeros means unanswered. A location at
            // exactly (0, 0) means unanswered. A commercial stem counts only with a species or a
            // diameter. Other types need a non-blank ToString.
            bool result = question.Type switch
            {
                var t when t == QuestionType.SelectMultiple.ToStringValue() =>
                    question.Result is ObservableCollection<string> strings && strings.Any(),

                var t when t == QuestionType.Image.ToStringValue() =>
                    question.Result is ObservableCollection<string> imagePaths && imagePaths.Any(),

                var t when t == QuestionType.Barcode.ToStringValue() =>
                    question.Result is ObservableCollection<string> barcodes && barcodes.Any(),

                var t when t == QuestionType.Rank.ToStringValue() =>
                    question.Result is ObservableCollection<string> rankStrings && rankStrings.Any(),

                var t when t == QuestionType.Enumeration.ToStringValue() =>
                    question.Result is ObservableCollection<int> intCollection && intCollection.Any(count => count > 0),

                var t when t == QuestionType.Location.ToStringValue() =>
                    question.Result is Coordinates coords && (coords.Latitude != 0.0 || coords.Longitude != 0.0),

                var t when t == QuestionType.CommercialStem.ToStringValue() =>
                    question.Result is List<CommercialStemEntry> stems && stems.Any(s => s.Species != null || s.Diameter.HasValue),

                _ => !string.IsNullOrWhiteSpace(question.Result.ToString())
            };

            // With "invert", the early return above already gives true for a null Result or a
            // value that is not a QuestionModel, so this flip covers only evaluated questions.
            return invert ? !result : result;
        }

        /// <summary>
        /// Not supported for one-way binding; always throws <see cref="NotImplementedException"/>.
        /// </summary>
        /// <param name="value">The value to convert back (ignored).</param>
        /// <param name="targetType">The target type (ignored).</param>
        /// <param name="parameter">The converter parameter (ignored).</param>
        /// <param name="culture">The culture info (ignored).</param>
        /// <returns>Never returns; always throws.</returns>
        /// <exception cref="NotImplementedException">Always thrown.</exception>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => throw new NotImplementedException();
    }
}

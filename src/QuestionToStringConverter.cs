using EvnoNex.Models;
using EvnoNex.Resources.Enums;
using EvnoNex.Resources.Localization;
using Microsoft.Maui.Controls;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Text;


namespace EvnoNex.Resources.Converters
{
    /// <summary>
    /// Converts a <see cref="QuestionModel"/> object to a human-readable string for UI display.
    /// Handles multiple question types (single/multi select, images, barcodes, numbers, text, etc.).
    /// </summary>
    public class QuestionToStringConverter : IValueConverter
    {
        /// <summary>
        /// Converts a <see cref="QuestionModel"/> to a string suitable for display in the UI.
        /// </summary>
        /// <param name="value">The value to convert. Should be a <see cref="QuestionModel"/> instance.</param>
        /// <param name="targetType">The target binding type (ignored).</param>
        /// <param name="parameter">The converter parameter (ignored).</param>
        /// <param name="culture">The culture info for string formatting.</param>
        /// <returns>A string representation of the question's result, or empty string if none.</returns>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // If it's a QuestionModel, handle it specially
            if (value is QuestionModel question)
                return FormatQuestionResult(question, culture);

            // Handle raw values (for other controls that might use this converter)
            if (value == null)
                return AppResources.NoResult;

            // Handle string values
            if (value is string stringValue)
                return stringValue;

            // Handle numeric values
            if (value is double doubleValue)
                return ((int)doubleValue).ToString(culture);

            if (value is int intValue)
                return intValue.ToString(culture);

            // Handle collections
            if (value is ObservableCollection<string> stringCollection)
                return string.Join("\n", stringCollection);

            // Counts are listed one per line without choice labels; labelled output comes only
            // through the Enumeration path of FormatQuestionResult.
            if (value is ObservableCollection<int> intCollection)
                return string.Join("\n", intCollection);

            // Handle location
            if (value is Coordinates coords)
                return $"Latitude: {coords.Latitude.ToString("F4", culture)} °\n" +
                       $"Longitude: {coords.Longitude.ToString("F4", culture)} °\n" +
                       $"Altitude: {coords.Altitude?.ToString("F0", culture)} m";

            // Handle location array
            if (value is List<Coordinates> coordsList)
                return FormatLocationListResult(coordsList, culture);

            // Any other non-null type shows the loading-error text rather than its ToString
            // output.
            return AppResources.ErrorLoading;
        }

        /// <summary>
        /// Formats a question's result for display according to its type.
        /// </summary>
        private static string FormatQuestionResult(QuestionModel question, CultureInfo culture)
        {
            // Checked before the switch so the fallback arm can call ToString on Result without a
            // null check.
            if (question.Result == null)
                return AppResources.NoResult;

            // A Result whose runtime type doesn't match the arm for its Type shows NoResult rather
            // than throwing. Location has two arms: the first takes a single Coordinates, and its
            // guard lets a List<Coordinates> fall through to the second.
            return question.Type switch
            {
                var t when t == QuestionType.SelectMultiple.ToStringValue() =>
                    question.Result is ObservableCollection<string> strings && strings.Any()
                        ? string.Join("\n", strings)
                        : AppResources.NoResult,

                var t when t == QuestionType.Image.ToStringValue() =>
                    question.Result is ObservableCollection<string> images && images.Any()
                        ? $"{images.Count} image(s)" 
                        : AppResources.NoResult,

                var t when t == QuestionType.Barcode.ToStringValue() =>
                    question.Result is ObservableCollection<string> barcodes && barcodes.Any()
                        ? string.Join("\n", barcodes)
                        : AppResources.NoResult,

                var t when t == QuestionType.Rank.ToStringValue() =>
                    question.Result is ObservableCollection<string> rankedChoices && rankedChoices.Any()
                        ? string.Join("\n", rankedChoices)
                        : AppResources.NoResult,

                var t when t == QuestionType.Enumeration.ToStringValue() => 
                    question.Result is ObservableCollection<int> enumItems 
                        ? FormatEnumerationResult(question.Choices, enumItems)
                        : AppResources.NoResult,

                var t when t == QuestionType.CommercialStem.ToStringValue() =>
                     question.Result is List<CommercialStemEntry> stems
                        ? FormatCommercialStemResult(stems)
                        : AppResources.NoResult,

                var t when t == QuestionType.Location.ToStringValue() && question.Result is not List<Coordinates> =>
                    question.Result is Coordinates coords 
                        ? FormatLocationResult(coords, culture)
                        : AppResources.NoResult,

                var t when t == QuestionType.Location.ToStringValue() =>
                    question.Result is List<Coordinates> coordsList 
                        ? FormatLocationListResult(coordsList, culture)
                        : AppResources.NoResult,

                _ => question.Result.ToString() ?? AppResources.NoResult
            };
        }

        /// <summary>
        /// Converts an enumeration result for display.
        /// </summary>
        private static string FormatEnumerationResult(List<string>? choices, ObservableCollection<int> enumItems)
        {
            // Without choice labels nothing can be paired, so no counts are shown.
            if (choices == null)
                return AppResources.NoResult;

            List<string> formattedItems = [];
            // Choices and counts are paired by index, and extra entries on the longer list are
            // dropped. Example: choices [A, B, C] with counts [2, -1] gives just "A: 2".
            for (int i = 0; i < Math.Min(choices.Count, enumItems.Count); i++)
            {
                // Counts outside 0 to 9999 are skipped; a zero count is still listed.
                if (enumItems[i] >= 0 && enumItems[i] <= 9999)
                {
                    formattedItems.Add($"{choices[i]}: {enumItems[i]}");
                }
            }
            // Empty when every pair was skipped or either list was empty.
            return formattedItems.Any() ? string.Join("\n", formattedItems) : AppResources.NoResult;
        }

        /// <summary>
        /// Converts a location result for display.
        /// </summary>
        /// <param name="coords">Location coordinates</param>
        /// <param name="culture">Culture for number formatting</param>
        /// <returns>Formatted location string</returns>
        private static string FormatLocationResult(Coordinates coords, CultureInfo culture)
        {
            // F4 keeps four decimals and F0 rounds altitude to whole metres, using the culture's
            // decimal separator. A null altitude leaves the value blank before "m". Example:
            // 45.123456 becomes 45.1235.
            string result = $"Latitude: {coords.Latitude.ToString("F4", culture)} °\n" +
                            $"Longitude: {coords.Longitude.ToString("F4", culture)} °\n" +
                            $"Altitude: {coords.Altitude?.ToString("F0", culture)} m";

            // The extra line appears only when Points has entries, but the number shown comes from
            // PointCount.
            if (coords.Points is not null && coords.Points.Count > 0)
                result += $"\n{AppResources.LocationPointsCollectedLabel}: {coords.PointCount}";

            return result;
        }

        /// <summary>
        /// Converts a list of location results for display.
        /// </summary>
        /// <param name="coordsList">List of location coordinates</param>
        /// <param name="culture">Culture for number formatting</param>
        /// <returns>Formatted location list string</returns>
        private static string FormatLocationListResult(List<Coordinates> coordsList, CultureInfo culture)
        {
            if (coordsList.Count == 0)
                return AppResources.NoResult;

            var stringBuilder = new StringBuilder();
            // Header with the point count, then a blank line before the first point.
            stringBuilder.Append($"{AppResources.LocationPointsCollectedLabel}: {coordsList.Count}\n\n");
            
            for (int i = 0; i < coordsList.Count; i++)
            {
                var coord = coordsList[i];
                stringBuilder.Append($"{AppResources.LocationPoint} {i + 1}:\n");
                stringBuilder.Append($"  Latitude: {coord.Latitude.ToString("F4", culture)} °\n");
                stringBuilder.Append($"  Longitude: {coord.Longitude.ToString("F4", culture)} °\n");
                stringBuilder.Append($"  Altitude: {coord.Altitude?.ToString("F0", culture)} m");
                
                // The blank-line separator goes only between points, so the text never ends with
                // empty lines.
                if (i < coordsList.Count - 1)
                    stringBuilder.Append("\n\n");
            }
            
            return stringBuilder.ToString();
        }

        /// <summary>
        /// Formats commercial stem entries with French field labels, one block per stem holding
        /// only the fields that are set.
        /// </summary>
        private static string FormatCommercialStemResult(List<CommercialStemEntry> stems)
        {
            if (stems.Count == 0)
                return AppResources.NoResult;

            var parts = new List<string>();

            for (int i = 0; i < stems.Count; i++)
            {
                var s = stems[i];
                // The header number is the stem's position in the list, and empty stems are
                // skipped below, so numbering can have gaps: filled stems 1 and 3 show as Tige 1
                // and Tige 3.
                var lines = new List<string> { $"Tige {i + 1} :" };

                if (s.Species != null) lines.Add($"  Essence : {s.Species}");
                if (s.Diameter.HasValue) lines.Add($"  DHP : {s.Diameter} cm");
                if (s.Age.HasValue) lines.Add($"  Âge : {s.Age}");
                if (s.Hauteur.HasValue) lines.Add($"  Hauteur : {s.Hauteur}");
                if (s.Type != null) lines.Add($"  Type : {s.Type}");
                if (s.Quality != null) lines.Add($"  Qualité : {s.Quality}");
                if (s.Mscr != null) lines.Add($"  MSCR : {s.Mscr}");
                if (s.Defaut != null) lines.Add($"  Défaut : {s.Defaut}");
                if (s.Vigueur.HasValue) lines.Add($"  Vigueur : {s.Vigueur}");
                if (s.Note != null) lines.Add($"  Note : {s.Note}");

                if (lines.Count > 1) // At least one field was filled beyond the header
                    parts.Add(string.Join(Environment.NewLine, lines));
            }

            // Blocks are separated by a blank line built from Environment.NewLine, not the "\n"
            // used by the other formatters. NoResult when every stem was empty.
            return parts.Count > 0
                ? string.Join(Environment.NewLine + Environment.NewLine, parts)
                : AppResources.NoResult;
        }

        /// <summary>
        /// Not supported for one-way binding; always throws.
        /// </summary>
        /// <param name="value">The value to convert back.</param>
        /// <param name="targetType">The target type (ignored).</param>
        /// <param name="parameter">The converter parameter (ignored).</param>
        /// <param name="culture">The culture info (ignored).</param>
        /// <returns>Never returns; always throws.</returns>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => throw new NotImplementedException();
    }
}

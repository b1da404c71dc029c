/*
 * Yields true only for a string holding at least one non-whitespace character.
 */
using System;
using System.Globalization;
using Microsoft.Maui.Controls;

namespace EvnoNex.Resources.Converters
{
    public class NotEmptyStringToBoolConverter : IValueConverter
    {
        /// <summary>
        /// Non-string values become null through as, so they give false.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            => !string.IsNullOrWhiteSpace(value as string);

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => throw new NotImplementedException();
    }
}

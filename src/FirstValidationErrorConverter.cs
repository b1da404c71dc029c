/*
 * Reduces a bound collection of validation error strings to its first message, for one-way
 * display.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.Maui.Controls;
using EvnoNex.Models;
using EvnoNex.Resources.Enums;

namespace EvnoNex.Resources.Converters
{
    /// <summary>
    /// Converts a collection of validation errors into a single simple string.
    /// </summary>
    public class FirstValidationErrorConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Only a sequence of strings qualifies; an empty sequence yields string.Empty instead
            // of null.
            if (value is IEnumerable<string> errors)
                return errors.FirstOrDefault() ?? string.Empty;

            return string.Empty;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => throw new NotImplementedException();
    }
}

using System;
using System.Globalization;
using Microsoft.Maui.Controls;

namespace EvnoNex.Resources.Converters
{
    /// <summary>
    /// Returns true for any non-null value that is not a string, or for a string that is not empty or whitespace.
    /// </summary>
    public class TextToBoolConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value != null && value is not string)
                return true;

            return !string.IsNullOrWhiteSpace(value as string);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => throw new NotImplementedException();
    }
}

using System;
using System.Globalization;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using EvnoNex.Models;
using EvnoNex.Resources.Enums;

namespace EvnoNex.Resources.Converters
{
    /// <summary>
    /// Converter that returns green border color for selected collections, gray otherwise.
    /// </summary>
    public class BoolToCollectionBorderConverter : IValueConverter
    {
        /// <summary>
        /// Converts a boolean selection state to a border color.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is bool isSelected && isSelected)
            {
                // Prefers the app's "Green_VALVOBEX" resource; if there is no current application
                // or the key is missing, built-in green is used.
                if (Application.Current?.Resources.TryGetValue("Green_VALVOBEX", out var color) == true)
                    return color;

                return Colors.Green;
            }

            // Any value that is not a true bool, including null, gets gray.
            return Colors.Gray;
        }

        /// <summary>
        /// Not implemented. One-way binding only.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => throw new NotImplementedException();
    }
}

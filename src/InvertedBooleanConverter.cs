using System;
using System.Globalization;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Storage;
using Camera.MAUI;
using EvnoNex.Models;
using EvnoNex.Resources.Constant;
using EvnoNex.Resources.Enums;

namespace EvnoNex.Resources.Converters
{
    /// <summary>
    /// Inverts a boolean value.
    /// </summary>
    class InvertedBooleanConverter : IValueConverter
    {
        /// <summary>
        /// Inverts the given boolean value.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null)
                return false;

            if (value is not bool boolValue)
                return false;

            return !boolValue;
        }

        /// <summary>
        /// Not implemented. One-way binding only.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => throw new NotImplementedException();
    }
}

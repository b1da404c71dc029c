using System;
using System.Collections;
using System.Globalization;
using System.Linq;
using Microsoft.Maui.Controls;

namespace EvnoNex.Resources.Converters
{
    /// <summary>
    /// Converts a collection to true if null or empty, false if it contains at least one item.
    /// </summary>
    public class IsNullOrEmptyCollectionConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null)
                return true;

            if (value is ICollection collection)
                return collection.Count == 0;

            if (value is IEnumerable enumerable)
                return !enumerable.Cast<object>().Any();

            return false;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => throw new NotImplementedException();
    }
}

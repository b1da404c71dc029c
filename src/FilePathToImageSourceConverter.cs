using System;
using System.Globalization;
using System.IO;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Storage;
using EvnoNex.Models;
using EvnoNex.Resources.Constant;

namespace EvnoNex.Resources.Converters
{
    /// <summary>
    /// Converts a file path (string) to an ImageSource.
    /// If the file does not exist, returns a default placeholder image.
    /// </summary>
    public class FilePathToImageSourceConverter : IValueConverter
    {
        private const string DEFAULT_IMAGE = "broken_76dp_000000_image.png";

        /// <summary>
        /// Converts a file path string to ImageSource.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            try
            {
                string? imagePath = null;

                if (value is string pathString && !string.IsNullOrEmpty(pathString))
                {
                    imagePath = pathString;
                }
                else if (value is QuestionModel questionModel && questionModel.Result != null)
                {
                    var resultString = questionModel.Result.ToString();
                    if (!string.IsNullOrEmpty(resultString))
                        imagePath = resultString;
                }

                if (!string.IsNullOrEmpty(imagePath) && File.Exists(imagePath))
                    return ImageSource.FromFile(imagePath);

                return ImageSource.FromFile(DEFAULT_IMAGE);
            }
            catch (Exception)
            {
                return ImageSource.FromFile(DEFAULT_IMAGE);
            }
        }

        /// <summary>
        /// Not implemented. One-way binding only.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => throw new NotImplementedException();
    }
}

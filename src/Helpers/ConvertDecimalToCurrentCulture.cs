using System.Globalization;

namespace EvnoNex.Helpers
{
    /// <summary>
    /// Reads a stored number whatever its decimal separator ('.' or ',').
    /// </summary>
    public static class ConvertDecimalToCurrentCulture
    {
        public static double ConvertStringToDouble(string text)
        {
            var normalized = text?.Trim().Replace(',', '.');
            return double.TryParse(normalized, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : 0;
        }
    }
}

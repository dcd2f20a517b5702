/*
 * Shows a Point as geographic text, latitude (Y) first and then longitude (X), each with five
 * decimals in the binding culture. It also parses such text back into a Point.
 */
using FenneMex.Mathematics;
using System;
using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;

namespace FenneMex.Ui
{
    [ValueConversion(typeof(Point), typeof(string))]
    public class WindowsPointAsGeographicCoordinatesConverter : IValueConverter
    {
        private static readonly char[] SEMICOLONS = new[] { ';' };

        private static readonly char[] SPACES = new[] { ' ', '\t', '\r', '\n' };

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            var point = (Point)value;
            return point.Y.ToString("F5", culture) + " " + point.X.ToString("F5", culture);
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            var text = value as string;
            // Empty or whitespace text becomes the point (0, 0).
            if (string.IsNullOrWhiteSpace(text)) return new System.Windows.Point();
            // Tokens are split on spaces, tabs and line breaks, and tokens after the second are
            // ignored. For example, "52.5 13.4" becomes Point(13.4, 52.5).
            var toks = text.Split(SPACES, StringSplitOptions.RemoveEmptyEntries);
            if (toks == null || toks.Length < 2) throw new ApplicationException("Not enough numbers");
            // Parsing uses the binding culture, so with a comma decimal separator the text must
            // read like "52,5". An unparsable token throws FormatException.
            var latitude = double.Parse(toks[0], culture);
            var longitude = double.Parse(toks[1], culture);
            return new Point(longitude, latitude);
        }
    }
}

/*
 * A binding converter that multiplies a value by the converter parameter and divides by it on the
 * way back, so a two-way binding returns to the starting number. Without a parameter the value
 * passes through unchanged both ways.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace FenneMex.Ui
{
    [ValueConversion(typeof(double), typeof(double))]
    public class MultiplierConverter : IValueConverter
    {
        private static object Convert(object value, object parameter, bool invert)
        {
            if (parameter == null) return value;
            var dValue = System.Convert.ToDouble(value);
            var dParameter = System.Convert.ToDouble(parameter);
            if (invert) return dValue / dParameter;
            return dValue * dParameter;
        }

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return Convert(value, parameter, false);
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return Convert(value, parameter, true);
        }
    }
}

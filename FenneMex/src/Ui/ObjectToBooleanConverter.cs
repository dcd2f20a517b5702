/*
 * Turns any binding value into a bool. Null is false, and any object of a reference type other
 * than string is true. Strings and value types go through System.Convert.ToBoolean, and anything
 * it cannot convert gives false.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace FenneMex.Ui
{
    [ValueConversion(null, typeof(bool))]
    public class ObjectToBooleanConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null)
                return false;

            var type = value.GetType();
            // For example, "True" gives true, while "yes" fails to convert and gives false. An int
            // 0 gives false, and 5 gives true.
            if (type.IsClass && type != typeof(string))
                return true;

            try
            {
                return System.Convert.ToBoolean(value);
            }
            catch (Exception)
            {
                return false;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}

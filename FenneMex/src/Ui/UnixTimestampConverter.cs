/*
 * Formats a Unix timestamp as local date and time text, year.month.day hour:minute with two-digit
 * fields.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Markup;

namespace FenneMex.Ui
{
    public class UnixTimestampConverter : IValueConverter
    {
        [DefaultValue(1)]
        public int Divisor { get { return _Divisor; } set { _Divisor = value; } }

        private int _Divisor = 1;

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var tValue = System.Convert.ToInt64(value, CultureInfo.InvariantCulture);
            // A Divisor of 0 throws DivideByZeroException. LocalDateTime uses the machine's time
            // zone.
            var dt = DateTimeOffset.FromUnixTimeSeconds(tValue / Divisor).LocalDateTime;
            return FormattableString.Invariant($"{dt.Year:D2}.{dt.Month:D2}.{dt.Day:D2} {dt.Hour:D2}:{dt.Minute:D2}");
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException("UnixTimestampConverter.ConvertBack");
        }
    }
}

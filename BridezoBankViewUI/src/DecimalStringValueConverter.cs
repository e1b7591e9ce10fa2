/*
 * Value converter whose ConvertBack turns edited text into a decimal amount.
 */
using System;
using System.Windows.Data;
using System.Globalization;

namespace Bridezo.BankViewUI
{
    public class DecimalStringValueConverter : IValueConverter
    { 
        public object Convert(object value, Type targettype, object param, CultureInfo ci)
        {
            return null;
        }

        public object ConvertBack(object value, Type targettype, object param, CultureInfo ci)
        {
            decimal amnt;
            // When parsing fails, TryParse leaves amnt at 0, so "abc" comes back as 0 rather than
            // as an error.
            decimal.TryParse((string)value, out amnt);
            return amnt;
        }
    }
}

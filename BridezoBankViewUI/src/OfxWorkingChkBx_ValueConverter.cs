/*
 * Converts the stored OFX working flag between its text values '0' and '1' and a nullable bool for
 * a checkbox column, in both directions.
 */
using System;
using System.Windows.Data;
using System.Globalization;

namespace Bridezo.BankViewUI
{
    //ofx working key is of type nvarchar
    //table shows bool values although column in sql table is not a bool type
    //database stores only two values: '0' and '1', which are interpreted by
    //this class as true and false, respectively.
    public class OfxWorkingChkBx_ValueConverter : IValueConverter
    {
        public object Convert(object value, Type targettype, object param, CultureInfo ci)
        {
            bool? ret = false;
            // Matching is on lowercased text. Any value other than '0' or '1', including null or
            // DBNull (whose text is empty), converts to null, which a checkbox shows as
            // indeterminate.
            switch (value?.ToString().ToLower())
            {
                case "0": ret = true; break;
                case "1": ret = false; break;
                default: ret = null; break;
            }
            return ret;
        }

        public object ConvertBack(object value, Type targettype, object param, CultureInfo ci)
        {
            string ret = null;
            // Reverses Convert: true gives "0", false gives "1", and anything else gives null.
            switch (value?.ToString().ToLower())
            {
                case "true": ret = "0"; break;
                case "false": ret = "1"; break;
                default: ret = null; break;
            }
            return ret;
        }
    }
}

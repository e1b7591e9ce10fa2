/*
 * Row-level validation for the Starting Shares cell. It requires a whole number of shares when the
 * row's SecurityType is STOCK, and sets or clears the row's error to match.
 */
using System;
using System.Windows.Controls;
using System.Globalization;
using System.Windows.Data;
using System.Data;

namespace Bridezo.BankViewUI
{
    public class SSB_ValidationRules : ValidationRule
    {
        public override ValidationResult Validate(object value, CultureInfo ci)
        {
            // With ValidationStep UpdatedValue, WPF passes the BindingExpression, so the rule
            // reads the DataRow that already holds the new value rather than the raw text.
            BindingExpression be = value as BindingExpression;
            DataRowView dv = be.DataItem as DataRowView;
            DataRow dr = dv?.Row;

            // The cast needs a decimal in StartingShares.
            decimal sshrs = (decimal)dr["StartingShares"];
            string trnstype = (dr["SecurityType"] as string)?.ToUpper();
            bool isValid = true;
            string msg = null;

            if (trnstype == "STOCK")
            {
                // Truncation test: 12.5 minus 12 is 0.5, so the value is invalid, while 12.0 minus
                // 12 is 0, so it is valid. Other security types always pass.
                isValid = ((sshrs - ((int)sshrs)) == 0);
                msg = "Share Value must be an integer";
            }
            if (!isValid)
            {
                dr.RowError = "Bad Value";
            }
            else
            {
                dr.ClearErrors();
            }
            return new ValidationResult(isValid, msg); 
        }
    }
}

/*
 * WPF validation rule that accepts a bound string only when it parses as a decimal.
 */
using System.Windows.Controls;
using System.Globalization;

namespace Bridezo.BankViewUI
{
    public class IsNumberValidation : ValidationRule
    {
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            decimal amt;
            // TryParse here uses the current culture, not cultureInfo. A null or empty string
            // fails and gives "Not a number".
            if (!decimal.TryParse((string)value, out amt))
            {
                return new ValidationResult(false, "Not a number");
            }

            return ValidationResult.ValidResult;
        }
    }
}

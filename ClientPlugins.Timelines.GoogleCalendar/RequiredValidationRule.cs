/*
 * Marks a bound value invalid, with the message "Value is required.", when its text form is empty;
 * a null value is treated as empty text.
 */
using System.Globalization;
using System.Windows.Controls;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class RequiredValidationRule : ValidationRule
    {
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            var result = new ValidationResult(true, null);

            if (value == null)
            {
                value = string.Empty;
            }

            // Only the length is checked, so " " passes while "" fails.
            if (value.ToString().Length <= 0)
            {
                result = new ValidationResult(false, "Value is required.");
            }

            return result;
        }
    }
}

/*
 * Rejects a value that is null or whose ToString text is empty with a "Value is required."
 * message, and accepts anything else.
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
            var stringValue = value;
            // Null is swapped for an empty string, so it fails the check below; a single space has
            // length one and passes.
            if (value == null)
                stringValue = string.Empty;

            if (stringValue.ToString().Length <= 0)
            {
                result = new ValidationResult(false, "Value is required.");
            }

            return result;
        }
    }
}

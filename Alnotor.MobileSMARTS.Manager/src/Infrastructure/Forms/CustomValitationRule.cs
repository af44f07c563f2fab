/*
 * Lets a form supply binding validation through the OnValidate event; with no handler attached
 * every value is accepted.
 */
using System.Windows.Controls;
using System.Globalization;
namespace Alnotor.Infrastructure.Forms
{
    class CustomValitationRule:ValidationRule
    {
        public event OnValidateEventHandler OnValidate;

        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            if (OnValidate != null)
                return OnValidate(value, cultureInfo);
            else
                return new ValidationResult(true, null);
        }
    }
}

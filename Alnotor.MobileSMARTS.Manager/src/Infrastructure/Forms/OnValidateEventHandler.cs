using System.Globalization;
using System.Windows.Controls;

namespace Alnotor.Infrastructure.Forms
{
    /// <summary>
    /// Проверка значения для CustomValitationRule.
    /// </summary>
    public delegate ValidationResult OnValidateEventHandler(object value, CultureInfo cultureInfo);
}

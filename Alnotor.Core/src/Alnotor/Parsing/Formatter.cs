using System;
using System.Globalization;

namespace Alnotor.Parsing
{
    /// <summary>
    /// Форматирование значений по формату из шаблона, например {Document.CreateDate:dd.MM.yyyy}.
    /// </summary>
    public static class Formatter
    {
        /// <summary>
        /// Строка значения в указанном формате и текущей культуре. Значения без
        /// поддержки форматов выводятся как есть.
        /// </summary>
        public static string Format(string format, object value)
        {
            IFormattable formattable = value as IFormattable;
            if (formattable != null)
                return formattable.ToString(format, CultureInfo.CurrentCulture);
            return Convert.ToString(value, CultureInfo.CurrentCulture);
        }
    }
}

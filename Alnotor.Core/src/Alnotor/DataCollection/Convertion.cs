/*
 * Converts raw values from exchange files and templates into the types of model fields. Convert
 * deals with null, blank text and values already of the requested type itself. It sends strings to
 * FromString, which tries the thread's current culture before the invariant one, and sends other
 * values to enum, Guid, OLE date or ChangeType conversion. ToString goes the other way, formatting
 * with the current culture.
 */
using System;
using System.Globalization;

namespace Alnotor.DataCollection
{
    /// <summary>
    /// Приведение значений, пришедших из файлов обмена и шаблонов, к типам полей модели.
    /// Строки разбираются по текущей культуре потока (её выставляет синхронизатор), затем по
    /// инвариантной.
    /// </summary>
    public static class Convertion
    {
        /// <summary>
        /// Привести значение к типу. null и пустая строка дают значение типа по умолчанию.
        /// </summary>
        public static object Convert(object value, Type type)
        {
            // With no type, or with object, the value comes back unchanged, null included.
            if (type == null || type == typeof(object))
                return value;
            // target is the type actually parsed to, so for int? it is int. nullable is true for
            // Nullable<T> and for every reference type. Null or blank input therefore gives null
            // for those types and the default value (0, false, DateTime.MinValue) for plain value
            // types.
            Type target = Nullable.GetUnderlyingType(type) ?? type;
            bool nullable = target != type || !type.IsValueType;

            if (value == null || value is DBNull)
                return nullable ? null : Activator.CreateInstance(type);
            // A value that already has the requested type is returned as it is, with no parsing.
            if (type.IsInstanceOfType(value))
                return value;

            string str = value as string;
            if (str != null)
            {
                // Text of only whitespace means no value for every target except string, and a
                // string target gets the trimmed text.
                if (target != typeof(string) && str.Trim().Length == 0)
                    return nullable ? null : Activator.CreateInstance(type);
                return FromString(str.Trim(), target);
            }

            if (target == typeof(string))
                return ToString(value);
            // A numeric value for an enum is first converted to the enum's underlying type. A long
            // 2 for an int-based enum therefore becomes the enum value 2.
            if (target.IsEnum)
                return Enum.ToObject(target, System.Convert.ChangeType(value, Enum.GetUnderlyingType(target), CultureInfo.InvariantCulture));
            if (target == typeof(Guid))
                return new Guid(value.ToString());
            // A double aimed at DateTime is read as an OLE Automation date: whole days, with the
            // time of day as the fraction.
            if (target == typeof(DateTime) && value is double)
                return DateTime.FromOADate((double)value);
            return System.Convert.ChangeType(value, target, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Строковое представление значения по текущей культуре; null для null.
        /// </summary>
        public static string ToString(object value)
        {
            if (value == null || value is DBNull)
                return null;
            // Booleans are written in lower case, a form that FromString accepts back.
            if (value is bool)
                return ((bool)value) ? "true" : "false";
            return System.Convert.ToString(value, CultureInfo.CurrentCulture);
        }

        private static object FromString(string str, Type target)
        {
            if (target == typeof(string))
                return str;
            if (target.IsEnum)
                return Enum.Parse(target, str, true);
            if (target == typeof(Guid))
                return new Guid(str);
            if (target == typeof(TimeSpan))
                return TimeSpan.Parse(str, CultureInfo.InvariantCulture);
            if (target == typeof(Version))
                return new Version(str);
            if (target == typeof(bool))
            {
                // The switch matches the lower-cased text, so "TRUE", "Да" and "Yes" all count.
                // Any other word goes to bool.Parse, which throws FormatException.
                switch (str.ToLowerInvariant())
                {
                    case "1": case "true": case "да": case "истина": case "yes": return true;
                    case "0": case "false": case "нет": case "ложь": case "no": return false;
                }
                return bool.Parse(str);
            }
            if (target == typeof(DateTime))
            {
                DateTime dt;
                // Dates are tried in the current culture first. Failing that, the invariant
                // culture is used with RoundtripKind, which keeps the UTC or local kind of ISO
                // text that ends in Z or an offset.
                if (DateTime.TryParse(str, CultureInfo.CurrentCulture, DateTimeStyles.None, out dt))
                    return dt;
                return DateTime.Parse(str, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            }
            if (IsNumber(target))
            {
                // Ordinary and non-breaking spaces are treated as digit grouping and removed, so
                // "1 234,5" becomes "1234,5".
                str = str.Replace("\u00A0", "").Replace(" ", "");
                // "2,5" при десятичной точке в культуре — десятичная запятая, а не разделитель
                // разрядов (иначе получилось бы 25).
                if (CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator == "." && str.IndexOf('.') < 0
                    && str.IndexOf(',') >= 0 && str.IndexOf(',') == str.LastIndexOf(','))
                    str = str.Replace(',', '.');
                // Only a FormatException leads to the invariant retry, and an OverflowException
                // propagates. Under a comma-decimal culture, "2.5" fails here; alt stays "2.5"
                // because it has no comma, and the invariant culture reads 2.5.
                try
                {
                    return System.Convert.ChangeType(str, target, CultureInfo.CurrentCulture);
                }
                catch (FormatException)
                {
                    // Файл мог быть записан в другой культуре: пробуем обе десятичные запятые.
                    string alt = str.IndexOf(',') >= 0 ? str.Replace(',', '.') : str;
                    return System.Convert.ChangeType(alt, target, CultureInfo.InvariantCulture);
                }
            }
            // Any other type, such as char, goes through ChangeType with the invariant culture.
            return System.Convert.ChangeType(str, target, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Enums never reach this check, because FromString handles them earlier. char does not
        /// count as a number.
        /// </summary>
        private static bool IsNumber(Type t)
        {
            switch (Type.GetTypeCode(t))
            {
                case TypeCode.Byte: case TypeCode.SByte: case TypeCode.Int16: case TypeCode.UInt16:
                case TypeCode.Int32: case TypeCode.UInt32: case TypeCode.Int64: case TypeCode.UInt64:
                case TypeCode.Single: case TypeCode.Double: case TypeCode.Decimal:
                    return true;
            }
            return false;
        }
    }
}

/*
 * Implements IMath for template expressions. Add, Subtract, Multiply and Divide normalize null
 * operands and hand numbers to Calculate, which picks the arithmetic type from the operands.
 * Compare tries numeric, then string, then equality, IComparable and finally ToString ordering, in
 * that order.
 */
using System;
using System.Globalization;

using Alnotor.Parsing;

namespace Alnotor.MobileSMARTS
{
    /// <summary>
    /// Арифметика и сравнение значений в выражениях шаблонов обмена (Session).
    /// Числа считаются в double, если один из операндов double или float, иначе в decimal;
    /// null в сложении не учитывается, в остальных операциях равен нулю.
    /// Сложение со строкой склеивает строки.
    /// </summary>
    public class Math : IMath
    {
        public object Add(object a, object b)
        {
            // When either side is null the other is returned unchanged: null + null gives null,
            // and null + "a" gives "a".
            if (a == null)
                return b;
            if (b == null)
                return a;
            // A string on either side turns the sum into concatenation using current-culture text:
            // 1.5 + "x" gives "1,5x" under a culture whose decimal separator is a comma.
            if (a is string || b is string)
                return Convert.ToString(a, CultureInfo.CurrentCulture) + Convert.ToString(b, CultureInfo.CurrentCulture);
            return Calculate(a, b, '+');
        }

        public object Subtract(object a, object b)
        {
            // null counts as 0: null - 5 is Calculate(0, 5), which gives decimal -5 because the
            // boxed int 0 is not a double.
            return Calculate(a ?? 0, b ?? 0, '-');
        }

        public object Multiply(object a, object b)
        {
            return Calculate(a ?? 0, b ?? 0, '*');
        }

        public object Divide(object a, object b)
        {
            // A divisor of zero, including null, throws DivideByZeroException in decimal
            // arithmetic but gives infinity or NaN in double arithmetic.
            return Calculate(a ?? 0, b ?? 0, '/');
        }

        public int Compare(object a, object b)
        {
            // null sorts before any value and equals null: (null, 5) gives 0 - 1 = -1, (5, null)
            // gives 1 and (null, null) gives 0.
            if (a == null || b == null)
                return (a == null ? 0 : 1) - (b == null ? 0 : 1);
            if (IsNumber(a) && IsNumber(b))
            {
                // Same type rule as Calculate: 2 against 2.5f compares as doubles, 2 against 3m as
                // decimals.
                if (a is double || b is double || a is float || b is float)
                    return Convert.ToDouble(a).CompareTo(Convert.ToDouble(b));
                return Convert.ToDecimal(a).CompareTo(Convert.ToDecimal(b));
            }
            // A number against a string also lands here and compares by text: 10 against "9"
            // compares "10" with "9" and sorts before it.
            if (a is string || b is string)
                return string.Compare(Convert.ToString(a, CultureInfo.CurrentCulture), Convert.ToString(b, CultureInfo.CurrentCulture), StringComparison.CurrentCulture);
            if (a.Equals(b))
                return 0;
            if (a is IComparable)
                return (a as IComparable).CompareTo(b);
            // Reached only when a is not IComparable; both values are then ordered by their
            // ToString text.
            return string.Compare(a.ToString(), b.ToString(), StringComparison.CurrentCulture);
        }

        private static object Calculate(object a, object b, char op)
        {
            // Any double or float operand promotes both sides to double. Otherwise both go through
            // Convert.ToDecimal, so a string that parses as a number in the current culture is
            // accepted and other values throw from Convert.
            if (a is double || b is double || a is float || b is float)
            {
                double x = Convert.ToDouble(a, CultureInfo.CurrentCulture);
                double y = Convert.ToDouble(b, CultureInfo.CurrentCulture);
                switch (op)
                {
                    case '+': return x + y;
                    case '-': return x - y;
                    case '*': return x * y;
                    // Every op other than '+', '-' and '*' divides; the four callers pass only
                    // these four characters.
                    default: return x / y;
                }
            }
            decimal m = Convert.ToDecimal(a, CultureInfo.CurrentCulture);
            decimal n = Convert.ToDecimal(b, CultureInfo.CurrentCulture);
            switch (op)
            {
                case '+': return m + n;
                case '-': return m - n;
                case '*': return m * n;
                // Besides division by zero, a decimal result beyond about ±7.9e28 throws
                // OverflowException.
                default: return m / n;
            }
        }

        private static bool IsNumber(object value)
        {
            // Only the primitive numeric type codes count; a string of digits, a bool or a char is
            // not a number here.
            switch (Type.GetTypeCode(value.GetType()))
            {
                case TypeCode.SByte:
                case TypeCode.Byte:
                case TypeCode.Int16:
                case TypeCode.UInt16:
                case TypeCode.Int32:
                case TypeCode.UInt32:
                case TypeCode.Int64:
                case TypeCode.UInt64:
                case TypeCode.Single:
                case TypeCode.Double:
                case TypeCode.Decimal:
                    return true;
                default:
                    return false;
            }
        }
    }
}

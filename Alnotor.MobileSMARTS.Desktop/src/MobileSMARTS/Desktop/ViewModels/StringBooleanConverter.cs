/*
 * Turns a bool, or text that Boolean.TryParse accepts such as "true" or "False", into a bool;
 * anything else, including null, becomes null. Back, bools pass through unchanged and other values
 * become strings through Convert.ToString.
 */
using System;
using System.Windows.Data;
using System.Globalization;

namespace Alnotor.MobileSMARTS.Desktop.ViewModels
{
    public class StringBooleanConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) {
            if (value is bool) {
                return (bool)value;
            }
            bool boolResult;
            if (value != null && Boolean.TryParse(value.ToString(), out boolResult)) {
                return boolResult;
            }
            return null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) {
            if (value is bool) {
                return (bool)value;
            }
            return System.Convert.ToString(value);
        }
    }
}

/*
 * Gives true when the bound value is a bool and false for anything else, null included; converting
 * back throws NotSupportedException.
 */
using System;
using System.Windows.Data;
using System.Globalization;

namespace Alnotor.MobileSMARTS.Desktop.ViewModels
{
    public class IsNotBoolConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) {
            return value is bool;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) {
            throw new NotSupportedException();
        }
    }
}

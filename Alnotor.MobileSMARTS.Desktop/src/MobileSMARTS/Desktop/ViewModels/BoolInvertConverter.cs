/*
 * Negates a bool in both directions; for any other value it returns Binding.DoNothing, so the
 * other side of the binding keeps its value.
 */
using System;
using System.Windows.Data;
using System.Globalization;

namespace Alnotor.MobileSMARTS.Desktop.ViewModels
{
    public class BoolInvertConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) {
            if (value is bool) {
                return !((bool)value);
            }
            return Binding.DoNothing;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) {
            if (value is bool) {
                return !((bool)value);
            }
            return Binding.DoNothing;
        }
    }
}

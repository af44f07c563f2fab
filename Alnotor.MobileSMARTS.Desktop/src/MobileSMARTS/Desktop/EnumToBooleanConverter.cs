/*
 * Binds radio buttons to one enum value: a button is checked when the value equals its parameter;
 * checking writes the parameter back, and unchecking writes nothing.
 */
using System;
using System.Windows.Data;

namespace Alnotor.MobileSMARTS.Desktop
{
	public class EnumToBooleanConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			return value.Equals(parameter);
		}

		public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			return value.Equals(true) ? parameter : Binding.DoNothing;
		}
	}
}

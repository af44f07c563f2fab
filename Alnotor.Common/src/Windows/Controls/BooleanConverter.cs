/*
 * Maps a bound bool onto one of two values of any type and back; the two sealed subclasses fix the
 * pair as Visible/Collapsed and true/false.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Alnotor.Windows.Controls
{
	public class BooleanConverter<T> : IValueConverter
	{
		public BooleanConverter(T trueValue, T falseValue)
		{
			True = trueValue;
			False = falseValue;
		}

		public T True { get; set; }
		public T False { get; set; }

		public virtual object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			// Anything but a boxed true, including null or a non-bool, yields False.
			return value is bool && (bool)value ? True : False;
		}

		public virtual object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			// Only a value equal to True converts back to true; False, null or another type gives
			// false.
			return value is T && EqualityComparer<T>.Default.Equals((T)value, True);
		}
	}

	public sealed class BooleanToVisibilityConverter : BooleanConverter<Visibility>
	{
		public BooleanToVisibilityConverter()
			: base(Visibility.Visible, Visibility.Collapsed)
		{
		}
	}

	public sealed class BooleanToBooleanConverter : BooleanConverter<bool>
	{
		public BooleanToBooleanConverter()
			: base(true, false)
		{
		}
	}
}

/*
 * Binding converter that turns a double into a Thickness with only Left set, so a bound number
 * offsets an element from the left.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace TubeWpfControls.DefectQueue.Utilities
{
	/// <summary>
	/// Produces a Thickness from a double
	/// </summary>
	public class DoubleToMarginConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			if (!(value is double))
            {
				return null;
            }

			var marginValue = (double)value;

			return new Thickness()
			{
				Left = marginValue
			};
		}

		public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			if (!(value is Thickness))
            {
				return null;
            }

			return 0;
		}
	}
}

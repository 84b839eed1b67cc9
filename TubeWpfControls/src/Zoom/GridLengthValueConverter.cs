/*
 * Lets bindings work with GridLength values by passing both directions to one shared
 * GridLengthConverter. Convert parses the incoming value, and ConvertBack formats a GridLength
 * into the requested target type.
 */
using System;
using System.Windows;
using System.Windows.Data;


namespace TubeWpfControls.Zoom
{
    public class GridLengthValueConverter : IValueConverter
    {
        private GridLengthConverter _converter = new GridLengthConverter();

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return _converter.ConvertFrom(value);
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return _converter.ConvertTo(value, targetType);
        }
    }
}

/*
 * Binding converter that turns an integer orientation index into a scale factor of 1 or -1, for
 * flipping an element.
 */
using System;
using System.Windows.Data;

namespace TubeWpfControls.DefectQueue.Utilities
{
    public class OrientationToScaleConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (!(value is int)) return null;

            var result = (int)value;

            // Indices 0 and 1 give 1, and 2 and 3 give -1; any other int is returned unchanged.
            switch(result)
            {
                case 0: result = 1; break;
                case 2: result = -1; break;

                case 1: result = 1; break;
                case 3: result = -1; break;
            }

            return result;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (!(value is int)) return null;

            // -1 maps back to 2 and anything else maps to 0, so 1 and 3 are never produced.
            return ((int)value == -1) ? 2 : 0;
        }
    }
}

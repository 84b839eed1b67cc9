/*
 * Binding converter that turns an orientation index, held as an int, into a rotation angle in
 * degrees.
 */
using System;
using System.Windows.Data;
using TubeBase;

namespace TubeWpfControls.DefectQueue.Utilities
{
    public class OrientationToRotationConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Input that is not an int gives 0, and so does an int outside the four cases, because
            // ret keeps its initial value.
            if (!(value is int)) return 0;

            int ret = 0;
            switch ((nqOrientationIndex)value)
            {
                case nqOrientationIndex.a0:
                    ret = 0;
                    break;
                case nqOrientationIndex.a180:
                    ret = 180;
                    break;
                case nqOrientationIndex.a90:
                    ret = 90;
                    break;
                case nqOrientationIndex.a270:
                    ret = 270;
                    break;     
            }
            return ret;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (!(value is int)) return null;

            // Only 180 maps back to a180; every other angle, including 90 and 270, maps back to
            // a0.
            return ((int)value == 180) ? nqOrientationIndex.a180 : nqOrientationIndex.a0;
        }
    } 
}

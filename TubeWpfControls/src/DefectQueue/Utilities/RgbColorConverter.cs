/*
 * Binding converter that parses a color string into a System.Windows.Media.Color. It tries three
 * forms in order: a leading '#' with six or eight hex digits, a comma-separated decimal "r,g,b"
 * triple, and otherwise the name of a property on the Colors class, looked up by reflection.
 * ConvertBack reads the Color of a SolidColorBrush and returns it as a string.
 */
using System;
using System.Reflection;
using System.Windows.Data;
using System.Windows.Media;
using TubeLog;


namespace TubeWpfControls.DefectQueue.Utilities
{
    public class RgbColorConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Only input whose exact type is string is handled; anything else binds as null.
            if (value == null || value.GetType() != typeof(string)) return null;

            string check = value as string;

            if ((check != null) && check.StartsWith("#"))
            {
                // Removes every '#', not only the leading one.
                check = check.Replace("#", string.Empty);

                // Alpha defaults to fully opaque (0xff), so the six-digit form gives a solid
                // color.
                byte a = Byte.Parse("ff", System.Globalization.NumberStyles.HexNumber);
                byte r = 0;  byte g = 0; byte b = 0;
                var pos = 0;

                // Any length other than 6 or 8 skips parsing and gives opaque black, because r, g
                // and b stay 0. For example, "#FF8000" gives a=255, r=255, g=128, b=0.
                switch (check.Length)
                {
                    case 6:
                        {
                            r = Byte.Parse(check.Substring(pos, 2), System.Globalization.NumberStyles.HexNumber);
                            pos = 2;
                            g = Byte.Parse(check.Substring(pos, 2), System.Globalization.NumberStyles.HexNumber);
                            pos += 2;
                            b = Byte.Parse(check.Substring(pos, 2), System.Globalization.NumberStyles.HexNumber);
                            pos += 2;
                        }
                        break;

                    // Eight digits are read as AARRGGBB, with alpha first.
                    case 8:
                        {
                            a = Byte.Parse(check.Substring(pos, 2), System.Globalization.NumberStyles.HexNumber);
                            pos = 2;
                            r = Byte.Parse(check.Substring(pos, 2), System.Globalization.NumberStyles.HexNumber);
                            pos += 2;
                            g = Byte.Parse(check.Substring(pos, 2), System.Globalization.NumberStyles.HexNumber);
                            pos += 2;
                            b = Byte.Parse(check.Substring(pos, 2), System.Globalization.NumberStyles.HexNumber);
                            pos += 2;
                        }
                        break;
                }

                return System.Windows.Media.Color.FromArgb(a, r, g, b);
            }
            else if ((check != null) && check.Contains(","))
            {
                // Removing spaces lets "181, 230, 255" parse like "181,230,255". Parts after the
                // third are ignored. Fewer than three parts, or a value outside 0–255, throws,
                // because the catch below covers only the named-color branch.
                check = check.Replace(" ", string.Empty);
                var parts = check.Split(',');

                byte r; byte g; byte b;
                r = System.Convert.ToByte(parts[0]);
                g = System.Convert.ToByte(parts[1]);
                b = System.Convert.ToByte(parts[2]);
                return System.Windows.Media.Color.FromRgb(r, g, b);
            }
            else
            {
                // Only InvalidCastException is logged and turned into null; other exceptions
                // propagate to the binding.
                try
                {
                    return GetColorFromString(value as string);
                }
                catch (InvalidCastException ex)
                {
                    nqLog.LogException(ex);
                    return null;
                }
            }
        }

        /// <summary>
        /// Looks up a public static property of Colors with exactly the given name, for example
        /// "Red". An unknown name returns Transparent instead of throwing.
        /// </summary>
        public static Color GetColorFromString(string colorString)
        {
            Type type = typeof(Colors);
            PropertyInfo _property = type.GetProperty(colorString);
            if (_property == null)
            {
                return Colors.Transparent;
            }
            else
            {
                // Reads the property value by reflection. The cast below turns a result that is
                // not a Color into InvalidCastException, which Convert catches.
                object _color = type.InvokeMember(colorString, BindingFlags.GetProperty, null, null, null);
                try
                {
                    return (Color)_color;
                }
                catch
                {
                    throw new InvalidCastException("Color not defined");
                }
            }
        }

      public object ConvertBack(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
      {
            // Expects a SolidColorBrush. Color.ToString gives the "#AARRGGBB" form, which Convert
            // reads back through its eight-digit branch.
            return (value as SolidColorBrush).Color.ToString();
      }
  }
}

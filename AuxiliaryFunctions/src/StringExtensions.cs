using System.Globalization;

namespace AuxiliaryFunctions
{
    public static class StringExtensions
    {
        /// <summary>
        /// The number the text holds, written the way the user's culture writes numbers or the
        /// invariant way ("0.3125" in a file); defaultValue when it holds none.
        /// </summary>
        public static double ToDouble(this string s, double defaultValue)
        {
            double value;
            if (double.TryParse(s, NumberStyles.Float, CultureInfo.CurrentCulture, out value)
                || double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
            {
                return value;
            }
            return defaultValue;
        }
    }
}

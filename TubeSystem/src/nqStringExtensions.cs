using System.Globalization;

namespace TubeSystem
{
    public static class nqStringExtensions
    {
        /// <summary>The text as a whole number, null when it is none (empty, not a number, out of range).</summary>
        public static long? TryParseInt64(this string aText)
        {
            long value;
            return long.TryParse(aText, NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : (long?)null;
        }
    }
}

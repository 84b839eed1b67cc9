using System.Globalization;

namespace TubeForms
{
    /// <summary>
    /// The keyboard for numbers: digits, a minus key where negative numbers are allowed and a
    /// decimal point for fractions (the invariant culture's, as the callers write the values).
    /// </summary>
    public class nqNumKeyboard : nqKeyboard
    {
        private readonly bool allowFraction;
        private readonly bool allowNegative;

        private nqNumKeyboard(string aValue, bool aAllowFraction, bool aAllowNegative, string aCaption, string aUnit)
            : base(aValue, string.IsNullOrEmpty(aUnit) ? aCaption : (aCaption + " [" + aUnit + "]").Trim())
        {
            allowFraction = aAllowFraction;
            allowNegative = aAllowNegative;
            AddKeyRow("789");
            AddKeyRow("456");
            AddKeyRow("123");
            AddKeyRow("0" + (aAllowNegative ? "-" : "") + (aAllowFraction ? "." : ""));
            AddCommandRow();
        }

        /// <summary>
        /// The whole number typed (aValue shown first), or nothing when cancelled.
        /// </summary>
        public static int? GetIntFromNumericalKeyboard(string aValue = "", bool aAllowNegative = false, string aCaption = null, string aUnit = "")
        {
            string text = Ask(new nqNumKeyboard(aValue, false, aAllowNegative, aCaption, aUnit));
            return text == null ? (int?)null : int.Parse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The number typed (aValue shown first; negative and with fractions), or nothing when
        /// cancelled.
        /// </summary>
        public static double? GetDoubleFromNumericalKeyboard(string aValue)
        {
            string text = Ask(new nqNumKeyboard(aValue, true, true, null, null));
            return text == null ? (double?)null : double.Parse(text, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture);
        }

        protected override bool IsValid(string aText)
        {
            NumberStyles styles = allowNegative ? NumberStyles.AllowLeadingSign : NumberStyles.None;
            if (allowFraction)
                return double.TryParse(aText, styles | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out double number);
            return int.TryParse(aText, styles, CultureInfo.InvariantCulture, out int whole);
        }
    }
}

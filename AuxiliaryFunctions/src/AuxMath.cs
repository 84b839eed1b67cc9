using System;

namespace AuxiliaryFunctions
{
    /// <summary>
    /// Small arithmetic helpers; each serves as a plain call and as an extension method.
    /// </summary>
    public static class AuxMath
    {
        /// <summary>
        /// The value clamped to the range from minimumValue to maximumValue, both included.
        /// </summary>
        public static int LimitValue(this int value, int minimumValue, int maximumValue)
        {
            return Math.Min(Math.Max(value, minimumValue), maximumValue);
        }
    }
}

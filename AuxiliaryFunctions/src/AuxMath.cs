using System;

namespace AuxiliaryFunctions
{
    /// <summary>
    /// Small arithmetic helpers; each serves as a plain call and as an extension method.
    /// </summary>
    public static class AuxMath
    {
        /// <summary>
        /// The value clamped to the range from minimumValue to maximumValue, both included; for an
        /// empty range (minimum above maximum) the maximum.
        /// </summary>
        public static T LimitValue<T>(this T value, T minimumValue, T maximumValue) where T : IComparable<T>
        {
            T atLeastMinimum = value.CompareTo(minimumValue) < 0 ? minimumValue : value;
            return atLeastMinimum.CompareTo(maximumValue) > 0 ? maximumValue : atLeastMinimum;
        }

        /// <summary>
        /// Exchanges two elements of an array, e.g. the per-camera entries of two cameras.
        /// </summary>
        public static void SwapElements<T>(this T[] array, int index1, int index2)
        {
            T first = array[index1];
            array[index1] = array[index2];
            array[index2] = first;
        }
    }
}

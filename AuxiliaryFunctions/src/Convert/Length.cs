/*
 * Converts millimetres to and from inches, and metres to feet, each by dividing or multiplying by
 * its exact factor.
 */
namespace AuxiliaryFunctions.Convert
{
    /// <summary>Length units: 1 inch = 25.4 mm, 1 ft = 0.3048 m.</summary>
    public static class Length
    {
        public static double From_mm_To_inch(double aMillimetres)
        {
            return aMillimetres / 25.4;
        }

        public static double From_inch_To_mm(double aInches)
        {
            return aInches * 25.4;
        }

        public static double From_m_To_ft(double aMetres)
        {
            // For example, 1 m gives 1 / 0.3048, about 3.2808 ft.
            return aMetres / 0.3048;
        }
    }
}

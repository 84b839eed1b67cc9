/*
 * Quarter-turn rotations with extension helpers that add two rotations and convert one to degrees.
 */
namespace TubeContracts.Enums
{
    public enum Rotation4
    {
        RotationNone,
        Rotation90,
        Rotation180,
        Rotation270
    }

    public static class Rotation4Extensions
    {
        public static Rotation4 Add(this Rotation4 a, Rotation4 b)
        {
            // Adding the underlying values and masking with 3 wraps the sum around four quarter
            // turns. For example, Rotation270 (3) plus Rotation180 (2) gives 5 & 3 = 1, which is
            // Rotation90.
            return (Rotation4)(((int)a + (int)b) & 3);
        }

        public static double ToDegrees(this Rotation4 r)
        {
            switch (r)
            {
                case Rotation4.Rotation90:
                    return 90.0;

                case Rotation4.Rotation180:
                    return 180.0;

                case Rotation4.Rotation270:
                    return 270.0;

                case Rotation4.RotationNone:
                // Any value cast to Rotation4 outside the four named members also falls through
                // here and yields 0 degrees.
                default:
                    return 0.0;
            }
        }
    }
}

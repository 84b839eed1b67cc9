using System.Windows.Controls;

namespace TubeUtilities.Extensions
{
    public static class DataGridLengthExtensions
    {
        /// <summary>
        /// Compares the widths as shown (DisplayValue), whatever unit each is given in.
        /// </summary>
        public static int CompareTo(this DataGridLength length, DataGridLength other)
        {
            return length.DisplayValue.CompareTo(other.DisplayValue);
        }
    }
}

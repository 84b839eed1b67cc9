using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace TubeUtilities
{
    public static class BitmapExtensions
    {
        /// <summary>
        /// A frozen WPF copy of the bitmap (32-bit BGRA, its resolution); it keeps no reference to the
        /// bitmap, which may be disposed afterwards.
        /// </summary>
        public static BitmapSource ToBitmapSource(this Bitmap aBitmap)
        {
            var rectangle = new Rectangle(0, 0, aBitmap.Width, aBitmap.Height);
            BitmapData data = aBitmap.LockBits(rectangle, ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            try
            {
                BitmapSource source = BitmapSource.Create(data.Width, data.Height, aBitmap.HorizontalResolution, aBitmap.VerticalResolution,
                    PixelFormats.Bgra32, null, data.Scan0, data.Stride * data.Height, data.Stride);
                source.Freeze();
                return source;
            }
            finally
            {
                aBitmap.UnlockBits(data);
            }
        }
    }
}

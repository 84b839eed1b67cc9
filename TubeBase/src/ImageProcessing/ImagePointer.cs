using System;
using System.Drawing;

namespace TubeBase.ImageProcessing
{
    /// <summary>
    /// Addresses the pixels of an image.
    /// </summary>
    public class ImagePointer
    {
        private readonly Image image;

        public ImagePointer(Image image)
        {
            this.image = image;
        }

        /// <summary>
        /// The address of the pixel at the location (x the column, y the row).
        /// </summary>
        public IntPtr GetLocationPointer(Point location)
        {
            return new IntPtr(image.StartPointer.ToInt64() + (long)location.Y * image.Stride + (long)location.X * Image.BytesPerPixel);
        }
    }
}

using System;
using System.Drawing;

namespace TubeBase.ImageProcessing
{
    /// <summary>
    /// An image in memory that someone else owns: 4 bytes a pixel (blue, green, red, and alpha or
    /// unused), rows one after the other; or an image of its own in a Bitmap (no start pointer
    /// then), disposed with it.
    /// </summary>
    public class Image : IDisposable
    {
        public const int BytesPerPixel = 4;

        public readonly IntPtr StartPointer;
        public readonly int Width;
        public readonly int Height;
        public readonly bool HasAlphaChannel;
        public readonly string Label;

        public Image(IntPtr startPointer, int width, int height, bool hasAlphaChannel, string label)
        {
            StartPointer = startPointer;
            Width = width;
            Height = height;
            HasAlphaChannel = hasAlphaChannel;
            Label = label;
        }

        /// <summary>
        /// Takes the bitmap over; Width and Height are its size when taken.
        /// </summary>
        public Image(Bitmap aBitmap, string aLabel)
            : this(IntPtr.Zero, aBitmap.Width, aBitmap.Height, System.Drawing.Image.IsAlphaPixelFormat(aBitmap.PixelFormat), aLabel)
        {
            Bitmap = aBitmap;
        }

        public Bitmap Bitmap { get; private set; }

        public int Stride
        {
            get { return Width * BytesPerPixel; }
        }

        /// <summary>
        /// A new image of an area of the bitmap.
        /// </summary>
        public Image Crop(Rectangle aArea, string aLabel)
        {
            return new Image(Bitmap.Clone(aArea, Bitmap.PixelFormat), aLabel);
        }

        public void Dispose()
        {
            Bitmap?.Dispose();
            Bitmap = null;
        }
    }
}

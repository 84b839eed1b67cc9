using System;

namespace TubeBase.ImageProcessing
{
    /// <summary>
    /// An image in memory that someone else owns: 4 bytes a pixel (blue, green, red, and alpha or
    /// unused), rows one after the other.
    /// </summary>
    public class Image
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

        public int Stride
        {
            get { return Width * BytesPerPixel; }
        }
    }
}

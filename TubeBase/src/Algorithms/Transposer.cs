using System;
using System.Drawing;

namespace TubeBase
{
    /// <summary>
    /// The resolution of a camera: millimetres a pixel.
    /// </summary>
    public class Resolution
    {
        public readonly double MillimeterPerPixel;

        public Resolution(double aMillimeterPerPixel)
        {
            MillimeterPerPixel = aMillimeterPerPixel;
        }

        /// <summary>
        /// A length in (fractions of) pixels as millimetres.
        /// </summary>
        public double FromSubPixelToMillimeter(double aSubPixels)
        {
            return aSubPixels * MillimeterPerPixel;
        }
    }

    /// <summary>
    /// Carries lengths and areas from the pixels of one camera to those of another, the same
    /// millimetres on the web (e.g. the traversing camera's image over the stripe image).
    /// </summary>
    public class Transposer
    {
        private readonly double factor;

        public Transposer(Resolution aFrom, Resolution aTo)
        {
            factor = aFrom.MillimeterPerPixel / aTo.MillimeterPerPixel;
        }

        public int Convert(int aPixels)
        {
            return (int)Math.Round(aPixels * factor);
        }

        public System.Windows.Rect Convert(System.Windows.Rect aArea)
        {
            return new System.Windows.Rect(aArea.X * factor, aArea.Y * factor, aArea.Width * factor, aArea.Height * factor);
        }
    }

    /// <summary>
    /// The characters of a text font drawn once each (white on black), so that numbers can be
    /// put into images fast, character by character.
    /// </summary>
    public class CharBitmaps : IDisposable
    {
        public readonly System.Collections.Generic.Dictionary<char, Bitmap> Bitmaps = new System.Collections.Generic.Dictionary<char, Bitmap>();

        public CharBitmaps(string aCharacters, string aFontName, float aSize, FontStyle aStyle)
        {
            using (var font = new Font(aFontName, aSize, aStyle))
            {
                foreach (char character in aCharacters)
                {
                    Size size;
                    using (var measure = new Bitmap(1, 1))
                    using (Graphics graphics = Graphics.FromImage(measure))
                        size = Size.Ceiling(graphics.MeasureString(character.ToString(), font));
                    var bitmap = new Bitmap(Math.Max(1, size.Width), Math.Max(1, size.Height));
                    using (Graphics graphics = Graphics.FromImage(bitmap))
                    {
                        graphics.Clear(Color.Black);
                        graphics.DrawString(character.ToString(), font, Brushes.White, 0, 0);
                    }
                    Bitmaps[character] = bitmap;
                }
            }
        }

        public void Dispose()
        {
            foreach (Bitmap bitmap in Bitmaps.Values)
                bitmap.Dispose();
            Bitmaps.Clear();
        }
    }
}

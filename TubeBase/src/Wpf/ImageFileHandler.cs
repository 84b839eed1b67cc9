/*
 * Writes WPF images to files: each public method picks an encoder (BMP or PNG) and passes it to
 * Save, which adds the image as a frame and writes the encoder's output into a newly created file.
 */
using System.IO;
using System.Windows.Media.Imaging;

namespace TubeBase
{
    /// <summary>
    /// WPF images written to files (WPF-typed: nothing that runs under Mono touches these).
    /// </summary>
    public static class ImageFileHandler
    {
        public static void SaveBmp(BitmapSource aImage, string aFileName)
        {
            Save(new BmpBitmapEncoder(), aImage, aFileName);
        }

        internal static void Save(BitmapEncoder aEncoder, BitmapSource aImage, string aFileName)
        {
            aEncoder.Frames.Add(BitmapFrame.Create(aImage));
            // FileMode.Create replaces any existing file of that name.
            using (var stream = new FileStream(aFileName, FileMode.Create))
                aEncoder.Save(stream);
        }
    }

    public static class ImageFileWriter
    {
        public static void SaveWriteableAsPng(WriteableBitmap aImage, string aFileName)
        {
            ImageFileHandler.Save(new PngBitmapEncoder(), aImage, aFileName);
        }
    }
}

using System;
using System.Drawing.Imaging;

namespace TubeBase.ImageProcessing
{
    /// <summary>
    /// The format image files are written in, named as the settings keep it ("png", "bmp",
    /// "jpg"); an unknown name is PNG.
    /// </summary>
    public struct ImageFileFormat
    {
        public readonly string Extension;

        private ImageFileFormat(string aExtension)
        {
            Extension = aExtension;
        }

        public ImageFormat Format
        {
            get { return Extension == "bmp" ? ImageFormat.Bmp : Extension == "jpg" ? ImageFormat.Jpeg : ImageFormat.Png; }
        }

        public static explicit operator ImageFileFormat(string aName)
        {
            string name = (aName ?? "").Trim().TrimStart('.').ToLowerInvariant();
            return new ImageFileFormat(name == "bmp" ? "bmp" : name == "jpg" || name == "jpeg" ? "jpg" : "png");
        }

        public static explicit operator string(ImageFileFormat aFormat)
        {
            return aFormat.Extension ?? "png";
        }
    }
}

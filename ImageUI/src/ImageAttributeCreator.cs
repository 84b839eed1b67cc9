using System.Drawing.Imaging;

namespace ImageUI {
	/// <summary>
	/// Makes image attributes that draw a bitmap at a given opacity. It is used in field
	/// initialisers, so neither Instance nor Get may throw.
	/// </summary>
	public class ImageAttributeCreator {
		public static ImageAttributeCreator Instance { get; } = new ImageAttributeCreator();

		/// <summary>
		/// Opacity 1 draws the bitmap as it is, 0 not at all; it scales the alpha of each pixel.
		/// </summary>
		public ImageAttributes Get(float opacity) {
			var attributes = new ImageAttributes();
			attributes.SetColorMatrix(new ColorMatrix { Matrix33 = opacity }, ColorMatrixFlag.Default, ColorAdjustType.Bitmap);
			return attributes;
		}
	}
}

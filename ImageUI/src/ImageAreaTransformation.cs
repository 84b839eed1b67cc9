using System.Drawing;
using TubeContracts.Enums;

namespace ImageUI {
	/// <summary>
	/// Moves areas of an image along when the image is turned in quarter turns clockwise, as
	/// Bitmap.RotateFlip does with DrawingContext.RotateFlipTypeFromImageRotation.
	/// </summary>
	public static class ImageAreaTransformation {

		/// <summary>
		/// imageSize is the size of the image the area lies in before the turn. With inverse the
		/// turn goes the other way, which takes an area back.
		/// </summary>
		public static Rectangle Rotate(Rectangle area, Size imageSize, Rotation4 rotation, bool inverse) {
			if (inverse)
				rotation = (Rotation4)((4 - (int)rotation) & 3);
			switch (rotation) {
				case Rotation4.Rotation90:
					return new Rectangle(imageSize.Height - area.Bottom, area.Left, area.Height, area.Width);
				case Rotation4.Rotation180:
					return new Rectangle(imageSize.Width - area.Right, imageSize.Height - area.Bottom, area.Width, area.Height);
				case Rotation4.Rotation270:
					return new Rectangle(area.Top, imageSize.Width - area.Right, area.Height, area.Width);
				default:
					return area;
			}
		}

		/// <summary>
		/// True for the quarter turns that swap the width and the height of an image.
		/// </summary>
		public static bool IsLateralImageRotation(Rotation4 rotation) =>
			rotation == Rotation4.Rotation90 || rotation == Rotation4.Rotation270;
	}
}

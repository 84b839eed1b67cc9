using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace ImageUI {
	/// <summary>
	/// Maps between image and screen coordinates for one image size and a display. The zoom is in
	/// screen pixels per image pixel; fully zoomed out the whole image is fitted and centred, zoomed
	/// in only a part of it is shown (ImageRectangleZoomed), drawn at ZoomRectangleScreen, and the
	/// view can be moved over the image by dragging, scrolling or centring on a point.
	/// </summary>
	public class ZoomProvider {
		/// <summary>
		/// Each zoom step multiplies or divides the zoom by this factor.
		/// </summary>
		public const double ZoomStep = 1.5;

		public const double MaximumZoom = 32;

		private readonly Rectangle imageRectangle;
		private Size displaySize;
		private double zoom;
		/// <summary>
		/// Centre of the view in image coordinates.
		/// </summary>
		private PointF viewCenter;
		private Point moveStartScreenPoint;
		private PointF moveStartViewCenter;

		/// <summary>
		/// Takes the size of the drawing context's current image and starts fully zoomed out.
		/// </summary>
		public ZoomProvider(DrawingContext drawingContext, Size displaySize) {
			imageRectangle = ((DrawingContextForms)drawingContext).ImageRectangle;
			ZoomOutMax(displaySize);
		}

		public Rectangle ImageRectangle => imageRectangle;

		/// <summary>
		/// The part of the image in view, in image coordinates.
		/// </summary>
		public Rectangle ImageRectangleZoomed { get; private set; }

		/// <summary>
		/// Where ImageRectangleZoomed is drawn, in screen coordinates.
		/// </summary>
		public Rectangle ZoomRectangleScreen { get; private set; }

		public Size MaximumDisplaySize => displaySize;

		public bool CanZoomOut => zoom > FitZoom;

		/// <summary>
		/// True from StartMoveImageArea to StopMoveImageArea, while the view follows the mouse.
		/// </summary>
		public bool ImageCanMove { get; private set; }

		private double FitZoom => Math.Min((double)displaySize.Width / imageRectangle.Width, (double)displaySize.Height / imageRectangle.Height);

		public ImageMoveDirection ZoomOutMax(Size displaySize) {
			SetDisplaySize(displaySize);
			zoom = FitZoom;
			viewCenter = new PointF(imageRectangle.Width / 2f, imageRectangle.Height / 2f);
			return Update();
		}

		/// <summary>
		/// One step out (down to the fitted image) or in; with a centre (image coordinates) the
		/// view is centred there, else it keeps its centre.
		/// </summary>
		public ImageMoveDirection Zoom(bool zoomOut, Point? center) {
			zoom = zoomOut ? Math.Max(FitZoom, zoom / ZoomStep) : Math.Max(zoom, Math.Min(MaximumZoom, zoom * ZoomStep));
			if (center.HasValue) {
				viewCenter = center.Value;
			}
			return Update();
		}

		public ImageMoveDirection MoveZoomToCenter(Point center) {
			viewCenter = center;
			return Update();
		}

		/// <summary>
		/// A fitted image stays fitted; a zoomed one keeps its zoom unless the new display fits more.
		/// </summary>
		public ImageMoveDirection Resize(Size displaySize) {
			bool fitted = !CanZoomOut;
			SetDisplaySize(displaySize);
			zoom = fitted ? FitZoom : Math.Max(zoom, FitZoom);
			return Update();
		}

		/// <summary>
		/// Moves the view by half of it towards each edge named.
		/// </summary>
		public ImageMoveDirection Scroll(ImageMoveDirection direction) {
			float x = viewCenter.X, y = viewCenter.Y;
			float halfWidth = ImageRectangleZoomed.Width / 2f, halfHeight = ImageRectangleZoomed.Height / 2f;
			if ((direction & ImageMoveDirection.North) != 0) y -= halfHeight;
			if ((direction & ImageMoveDirection.South) != 0) y += halfHeight;
			if ((direction & ImageMoveDirection.East) != 0) x -= halfWidth;
			if ((direction & ImageMoveDirection.West) != 0) x += halfWidth;
			viewCenter = new PointF(x, y);
			return Update();
		}

		public void StartMoveImageArea(Point screenPoint) {
			moveStartScreenPoint = screenPoint;
			moveStartViewCenter = viewCenter;
			ImageCanMove = true;
		}

		public void StopMoveImageArea() {
			ImageCanMove = false;
		}

		/// <summary>
		/// Drags the image with the mouse since StartMoveImageArea; true when the view changed.
		/// </summary>
		public bool MoveImageArea(Point screenPoint, ref ImageMoveDirection moveDirections) {
			if (!ImageCanMove) {
				return false;
			}
			Rectangle before = ImageRectangleZoomed;
			viewCenter = new PointF(moveStartViewCenter.X - (float)((screenPoint.X - moveStartScreenPoint.X) / zoom),
				moveStartViewCenter.Y - (float)((screenPoint.Y - moveStartScreenPoint.Y) / zoom));
			moveDirections = Update();
			return before != ImageRectangleZoomed;
		}

		/// <summary>
		/// Without offset a distance is converted; with limitToImage the point is kept on the image.
		/// </summary>
		public Point ScreenToImageConversion(Point screenPoint, bool withOffset, bool limitToImage) {
			Point offset = withOffset ? ZoomRectangleScreen.Location : Point.Empty;
			Point origin = withOffset ? ImageRectangleZoomed.Location : Point.Empty;
			var imagePoint = new Point(origin.X + (int)Math.Floor((screenPoint.X - offset.X) / zoom),
				origin.Y + (int)Math.Floor((screenPoint.Y - offset.Y) / zoom));
			if (limitToImage) {
				imagePoint = new Point(Clamp(imagePoint.X, 0, imageRectangle.Width - 1), Clamp(imagePoint.Y, 0, imageRectangle.Height - 1));
			}
			return imagePoint;
		}

		/// <summary>
		/// Gives the first screen pixel that shows the image pixel, so the way back meets the same
		/// image pixel when zoomed in.
		/// </summary>
		public Point ImageToScreenConversion(Point imagePoint, bool withOffset) {
			Point offset = withOffset ? ZoomRectangleScreen.Location : Point.Empty;
			Point origin = withOffset ? ImageRectangleZoomed.Location : Point.Empty;
			return new Point(offset.X + (int)Math.Ceiling((imagePoint.X - origin.X) * zoom),
				offset.Y + (int)Math.Ceiling((imagePoint.Y - origin.Y) * zoom));
		}

		public Rectangle GetScaledRectangle(Rectangle imageRectangle) {
			Point topLeft = ImageToScreenConversion(imageRectangle.Location, true);
			Point bottomRight = ImageToScreenConversion(new Point(imageRectangle.Right, imageRectangle.Bottom), true);
			return Rectangle.FromLTRB(topLeft.X, topLeft.Y, bottomRight.X, bottomRight.Y);
		}

		public List<Point> GetScaledPoints(List<Point> imagePoints) =>
			imagePoints.Select(p => ImageToScreenConversion(p, true)).ToList();

		/// <summary>
		/// A length on screen as a length in the image.
		/// </summary>
		public int ScreenToImageMapping(int screenLength) => (int)Math.Round(screenLength / zoom);

		private void SetDisplaySize(Size size) {
			// A display of no size (a minimised form) is taken as one pixel, so the zoom stays positive.
			displaySize = new Size(Math.Max(1, size.Width), Math.Max(1, size.Height));
		}

		/// <summary>
		/// Puts the view around viewCenter, kept on the image, and centres an image smaller than the
		/// display. Returns the edges beyond which more image lies.
		/// </summary>
		private ImageMoveDirection Update() {
			int width = Math.Min(imageRectangle.Width, (int)Math.Ceiling(displaySize.Width / zoom));
			int height = Math.Min(imageRectangle.Height, (int)Math.Ceiling(displaySize.Height / zoom));
			int left = Clamp((int)Math.Round(viewCenter.X - width / 2f), 0, imageRectangle.Width - width);
			int top = Clamp((int)Math.Round(viewCenter.Y - height / 2f), 0, imageRectangle.Height - height);
			ImageRectangleZoomed = new Rectangle(left, top, width, height);
			viewCenter = new PointF(left + width / 2f, top + height / 2f);

			int screenWidth = (int)Math.Round(width * zoom), screenHeight = (int)Math.Round(height * zoom);
			ZoomRectangleScreen = new Rectangle(width == imageRectangle.Width ? (displaySize.Width - screenWidth) / 2 : 0,
				height == imageRectangle.Height ? (displaySize.Height - screenHeight) / 2 : 0, screenWidth, screenHeight);

			ImageMoveDirection directions = ImageMoveDirection.None;
			if (top > 0) directions |= ImageMoveDirection.North;
			if (top + height < imageRectangle.Height) directions |= ImageMoveDirection.South;
			if (left > 0) directions |= ImageMoveDirection.East;
			if (left + width < imageRectangle.Width) directions |= ImageMoveDirection.West;
			return directions;
		}

		private static int Clamp(int value, int minimum, int maximum) => Math.Max(minimum, Math.Min(maximum, value));
	}
}

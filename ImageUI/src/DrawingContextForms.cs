/*
 * Turns a Windows Forms picture box into a zoomable surface for viewing an image and drawing
 * shapes on it. The constructor hooks the box's paint, resize and mouse events. Each mouse event
 * turns the screen point into an image point through ZoomProvider and passes it to the
 * mouse-action handler that the current shape creation state chose. Painting draws the zoomed part
 * of the image, an optional overlay, shapes scaled to screen, the move pointer triangles and the
 * buttons, while holding lockObject. The moveDirections flags link zooming and scrolling to the
 * pointers that are drawn and then hit-tested on later presses. The areas where mouse input is
 * ignored are rebuilt on each paint from the button container.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using ImageUI.Controls;
using ImageUI.MouseActions;
using ImageUI.Shapes;
using ImageUI.Strategies;
using ImageUI.Properties;
using TubeContracts.Enums;
using Rectangle = System.Drawing.Rectangle;

namespace ImageUI
{
	/// <summary>
	/// Derived classes must implement ButtonStatesChangedHandler, which ChangeButtonStates calls
	/// before it notifies listeners.
	/// </summary>
	public abstract class DrawingContextForms : DrawingContext
	{
		#region properties

		/// <summary>
		/// When true, GetColorFromImagePoint returns null, so mouse moves report no pixel color to
		/// OnMouseAction.
		/// </summary>
		public bool DisableRetrieveColorOnMouseMove { get; set; }

		/// <summary>
		/// Move pointer geometry in pixels: the tip is 15 from the display edge and the base is 45
		/// in, spanning 120 across (60 on each side of the center line).
		/// </summary>
		protected const int PointerDistanceNear = 15;
		protected const int PointerDistanceFar  = 45;
		protected const int PointerExtensionHalf = 60;

		protected PictureBox pictureBox;

		protected Bitmap image;
		protected Bitmap overlay;
		protected ButtonContainerForms buttonContainer;
		/// <summary>
		/// Flags for the directions the zoomed view can still move, set by zoom, resize, scroll and
		/// image drag; DrawMovePointers draws one triangle for each flag that is set.
		/// </summary>
		protected ImageMoveDirection moveDirections;
		/// <summary>
		/// Stays null until ChangeSizeMode first runs, then holds the box size from before
		/// full-size mode.
		/// </summary>
		protected Size? pictureBoxOriginalSize;
		protected Point pictureBoxOriginalLocation;
		/// <summary>
		/// Screen rectangles where mouse down and click are ignored; each paint that has buttons
		/// clears the list and refills it with the button container area.
		/// </summary>
		protected List<Rectangle> NonResponsiveAreas = new List<Rectangle>();

		public PictureBox PictureBox
		{
			get { return pictureBox; }
		}


		public bool HasButtons
		{
			get { return buttonContainer != null; }
		}

		public override ShapeCreationState CurrentShapeCreationState
		{
			get { return currentShapeCreationState; }
			// Does nothing while no image is loaded. A shape still being created is accepted
			// before the handler is swapped, so it is kept rather than lost. States not listed in
			// the switch keep the previous handler.
			set
			{
				if (image == null)
				{
					return;
				}

				base.CurrentShapeCreationState = value;
				AcceptCreatedShape();
				switch (currentShapeCreationState)
				{
					case ShapeCreationState.Off:
						mouseActionHandler = new MouseActionsDefault(this);
						break;
					case ShapeCreationState.Rectangle:
					case ShapeCreationState.Ellipse:
						mouseActionHandler = new MouseActionsDrawRectangleBasedShape(this);
						break;
					case ShapeCreationState.Polygon:
						mouseActionHandler = new MouseActionsDrawPointBasedShape(this);
						break;
					case ShapeCreationState.MeasurementRepeat:
					case ShapeCreationState.MeasurementDual:
						mouseActionHandler = new MouseActionsCreateShape(this);
						break;
				}

				UnselectAllShapes();
				Redraw();
			}
		}

		/// <summary>
		/// Four slots indexed by MovePointerLocation; a null slot is a hidden pointer and is
		/// skipped when drawing and hit-testing.
		/// </summary>
		protected ImageUI.Shapes.Triangle[] zoomPointers = new ImageUI.Shapes.Triangle[4];
		/// <summary>
		/// Paint holds this lock while it reads the image, overlay and shapes.
		/// </summary>
		public readonly object lockObject = new object();
		#endregion

		/// <summary>
		/// The wheel handler is attached to the box's parent, so the box must already have a parent
		/// or this throws NullReferenceException.
		/// </summary>
		public DrawingContextForms(PictureBox pictureBox)
		{
			this.pictureBox = pictureBox;
			this.pictureBox.BackgroundImage = Resources.brilato_logo_background;
			this.pictureBox.Paint += OnImageAreaPaint;
			this.pictureBox.Resize += OnImageAreaResize;
			this.pictureBox.MouseDown += OnImageAreaMouseDown;
			this.pictureBox.MouseUp += OnImageAreaMouseUp;
			this.pictureBox.MouseMove += OnImageAreaMouseMove;
			this.pictureBox.MouseClick += OnImageAreaMouseClick;
			this.pictureBox.Parent.MouseWheel += OnImageAreaMouseWheel;
			drawingStrategie = new ImageUI.Strategies.DrawingStrategyForms();
			mouseActionHandler = new ImageUI.MouseActions.MouseActionsDefault(this);
		}

		public virtual System.Drawing.Bitmap Image
		{
			get { return image; }
			// Null clears the image without disposing it. A bitmap goes through SetNewImage, which
			// keeps the old image undisposed and rotates the new bitmap in place to the current
			// rotation.
			set
			{
				if (value == null)
				{ // avoid error in case of an empty image
					image = null;
					Redraw();
					return;
				}

				SetNewImage(value, false, true);
			}
		}

		/*
		 * Rotation is not applied.
		 */
		public virtual System.Drawing.Bitmap Overlay
		{
			get { return overlay; }
			// Paint draws the overlay with the same source rectangle as the image, so its pixels
			// line up with image coordinates.
			set
			{
				overlay = value;
				Redraw();
			}
		}

		/// <summary>
		/// True when there is no old image or the numeric rotation delta is odd, whatever the
		/// sizes; otherwise true only if the old size differs from newSize.
		/// </summary>
		protected static bool CheckIfImageSizeWillChange(Bitmap oldImage, Size newSize, Rotation4 rotationDelta)
		{
			if (oldImage == null)
			{
				return true;
			}

			if((((int)rotationDelta) & 1) == 1)
			{
				return true;
			}
			return oldImage.Size != newSize;
		}

		/// <summary>
		/// After a size change, a new ZoomProvider is built for the display size and Zoom(null)
		/// zooms fully out; otherwise the current zoom and position are kept.
		/// </summary>
		protected virtual void HandleImageUpdate(bool isDifferentImageSize)
		{
			if(isDifferentImageSize)
			{
				drawingStrategie.ZoomProvider = new ZoomProvider(this, pictureBox.DisplayRectangle.Size);
				Zoom(null);
			}
			ChangeButtonStates();
			Redraw();
		}

		/// <summary>
		/// Throws when no image is loaded, because image is dereferenced.
		/// </summary>
		public System.Drawing.Rectangle ImageRectangle
		{
			get { return new Rectangle(0, 0, image.Width, image.Height); }
		}

		public bool ZoomOverActiveShape { get; set; }

		/// <summary>
		/// True only when an active shape exists and it reports IsChanging.
		/// </summary>
		protected bool ChangingShapeExists
		{
			get
			{
				Shape activeShape = GetActiveShape();
				if (activeShape == null)
				{
					return false;
				}

				if (activeShape.IsChanging == false)
				{
					return false;
				}

				return true;
			}
		}

		/// <summary>
		/// Only the first call stores the original geometry, so leaving full-size mode always
		/// restores what the box had before full-size mode was first entered.
		/// </summary>
		public override void ChangeSizeMode(bool showFullSize)
		{
			if (pictureBoxOriginalSize.HasValue == false)
			{
				pictureBoxOriginalSize = pictureBox.Size;
				pictureBoxOriginalLocation = pictureBox.Location;
			}

			if (showFullSize)
			{
				pictureBox.Location = new Point();
				pictureBox.Size = pictureBox.Parent.ClientRectangle.Size;
				pictureBox.BringToFront();
				Redraw();
				return;
			}

			pictureBox.Location = pictureBoxOriginalLocation;
			pictureBox.Size = pictureBoxOriginalSize.Value;
			Redraw();
		}

		public override void Redraw()
		{
			pictureBox.Invalidate();
		}

		/// <summary>
		/// Repaints only the given rectangle grown by extent instead of the whole box.
		/// </summary>
		public override void Redraw(Rectangle invalidationRectangle, int extent)
		{
			pictureBox.Invalidate(GraphicCalculations.ExtendRectangle(invalidationRectangle, extent));
		}

		/// <summary>
		/// Null zooms out as far as possible, true zooms out one step and false zooms in, centered
		/// on the active shape when there is one. With ZoomOverActiveShape set, the view is then
		/// recentered on that shape's bounding box.
		/// </summary>
		public override void Zoom(bool? zoomOut)
		{
			if (Image == null)
			{
				ChangeButtonStates();
				return;
			}


			if (zoomOut.HasValue == false)
			{
				moveDirections = ZoomProvider.ZoomOutMax(pictureBox.DisplayRectangle.Size);
				ChangeButtonStates();
				Redraw();
				return;
			}
			moveDirections = ZoomProvider.Zoom(zoomOut == true, GetActiveCenter());
			ChangeButtonStates();
			
			if(ZoomOverActiveShape)
			{
				Shape activeShape = GetActiveShape();
				if(activeShape != null)
				{
					MoveZoomToCenter(GraphicCalculations.GetCenterOfRectangle(activeShape.BoundingBox));
				}
			}
			
			Redraw();
		}

		/// <summary>
		/// Outside creation mode the base class deletes. During creation the creation shape first
		/// tries to delete its selected grip; if it has none, the whole shape being created is
		/// discarded.
		/// </summary>
		public override void DeleteShape()
		{
			if (currentShapeCreationState == ShapeCreationState.Off)
			{
				base.DeleteShape();
				return;
			}

			if (creationShape == null)
			{
				ChangeButtonStates();
				ReAssignShapeIds();
				Redraw();
				return;
			}

			if (creationShape.DeleteSelectedGrip())
			{
				ChangeButtonStates();
				ReAssignShapeIds();
				Redraw();
				return;
			}

			creationShape = null;
			ChangeButtonStates();
			ReAssignShapeIds();
			Redraw();
		}

		/// <summary>
		/// Commits the shape under creation through AcceptShape and clears all selection; does
		/// nothing if no shape is being created.
		/// </summary>
		public override void AcceptCreatedShape()
		{
			if (creationShape == null)
			{
				return;
			}

			AcceptShape(creationShape);
			creationShape = null;
			UnselectAllShapes();
		}

		/// <summary>
		/// The subclass updates buttonsActiveState first so the notification that follows carries
		/// the new states.
		/// </summary>
		public override void ChangeButtonStates()
		{
			ButtonStatesChangedHandler();
			SendButtonActiveStateChanged();
		}

		protected abstract void ButtonStatesChangedHandler();
		#region event handling

		/// <summary>
		/// Returns a ±distance offset on each axis that points from centerOriginal toward the image
		/// center. If the center is (100,50), centerOriginal (150,20) and distance 10 give
		/// (-10,10).
		/// </summary>
		protected override System.Drawing.Point GetPreferredLocation(System.Drawing.Point centerOriginal, int distance)
		{
			var imageCenter = GraphicCalculations.GetCenterOfRectangle(ImageRectangle);
			return new Point(centerOriginal.X > imageCenter.X ? -distance : distance, centerOriginal.Y > imageCenter.Y ? -distance : distance);
		}

		public void AddNonResponsiveArea(Rectangle area)
		{
			NonResponsiveAreas.Add(area);
		}

		/// <summary>
		/// Does nothing before a zoom provider exists; the caller must redraw afterward.
		/// </summary>
		public void MoveZoomToCenter(Point centerPoint)
		{
			if (ZoomProvider == null)
			{
				return;
			}

			moveDirections = ZoomProvider.MoveZoomToCenter(centerPoint);
		}

		/// <summary>
		/// False if the point lies in any non-responsive area; left and top edges count as inside,
		/// right and bottom edges do not.
		/// </summary>
		protected bool CheckResponsitivity(Point mousePoint)
		{
			foreach (Rectangle area in NonResponsiveAreas)
			{
				if (mousePoint.X >= area.Left && mousePoint.X < area.Right &&
				    mousePoint.Y >= area.Top && mousePoint.Y < area.Bottom)
				{
					return false;
				}
			}

			return true;
		}

		/// <summary>
		/// Before any image has created a zoom provider, only the button states and the repaint
		/// happen.
		/// </summary>
		private void OnImageAreaResize(object sender, EventArgs e)
		{
			if (ZoomProvider != null)
			{
				moveDirections = ZoomProvider.Resize(pictureBox.Size);
			}

			ChangeButtonStates();
			Redraw();
		}

		/// <summary>
		/// Draw order sets stacking: image, overlay, stored shapes, candidate, creation shape,
		/// pointers, then buttons on top.
		/// </summary>
		protected virtual void OnImageAreaPaint(object sender, PaintEventArgs e)
		{
			lock (lockObject)
			{
				if (image == null)
				{
					return;
				}

				// Nearest-neighbor keeps zoomed pixels as sharp blocks instead of blurring them.
				e.Graphics.InterpolationMode = InterpolationMode.NearestNeighbor;
				Rectangle sourceRectangle = ZoomProvider.ImageRectangleZoomed;
				e.Graphics.DrawImage(image, ZoomProvider.ZoomRectangleScreen, sourceRectangle, GraphicsUnit.Pixel);

				if(overlay != null)
				{
                    e.Graphics.DrawImage(overlay, ZoomProvider.ZoomRectangleScreen,
							sourceRectangle.Left, sourceRectangle.Top, sourceRectangle.Width, sourceRectangle.Height, 
							GraphicsUnit.Pixel, overlayOpaqueness);
				}

				((DrawingStrategyForms) drawingStrategie).Graphics = e.Graphics;
				// Shapes are stored in image coordinates and drawn as copies scaled by the zoom
				// provider; outline thickness is set first so subclasses can emphasize shapes.
				foreach (Shape shapeLoop in shapes)
				{
					SetShapeOutlineThickness(shapeLoop);
					shapeLoop.GetScaledCopy(ZoomProvider).Draw();
				}

				if (shapeCandidate != null)
				{
					shapeCandidate.GetScaledCopy(ZoomProvider).Draw();
				}

				if (creationShape != null)
				{
					creationShape.GetScaledCopy(ZoomProvider).Draw();
				}

				DrawMovePointers(e.Graphics);

				if (HasButtons == false)
				{
					return;
				}

				ImageUI.Controls.ButtonContainerForms.Graphics = e.Graphics;
				// This also discards any area added earlier through AddNonResponsiveArea. The
				// button boundary is grown by 20 pixels on every side.
				NonResponsiveAreas.Clear();
				Rectangle buttonContainerBoundary = Rectangle.Inflate(this.buttonContainer.GetBoundary(pictureBox.ClientRectangle), 20, 20);
				AddNonResponsiveArea(buttonContainerBoundary);
				buttonContainer.Draw(pictureBox.ClientRectangle);
			}
		}

		protected virtual void ResetShapes()
		{
			shapes.Clear();
		}

		/// <summary>
		/// Checks run in this order: no image, a button other than left or right, the button
		/// container taking the press, a non-responsive area, then a pointer hit, which only stops
		/// any image drag because scrolling happens on mouse up.
		/// </summary>
		protected virtual void OnImageAreaMouseDown(object sender, MouseEventArgs e)
		{
			if (Image == null)
			{
				return;
			}

			if(StopOnButtonEvent(e.Button))
			{
				return;
			}
			
			Point mousePoint = new Point(e.X, e.Y);
			if (HasButtons && buttonContainer.OnMouseDown(e.X, e.Y))
			{
				return;
			}

			if (CheckResponsitivity(mousePoint) == false)
			{
				return;
			}

			if (ZoomPointerHit(mousePoint) != ImageMoveDirection.None)
			{
				ZoomProvider.StopMoveImageArea();
				return;
			}

			var mousePointImage = ZoomProvider.ScreenToImageConversion(mousePoint, true, true);
			MouseActionResult result = new MouseActionResult();
			// Preset to true, so the handler must clear it to allow dragging the image.
			result.DoSupressImageMove = true;
			mouseActionHandler.OnMouseDown(mousePointImage, mousePoint, ref result);

			if (result.DoSupressImageMove == false && MoveAllShapes == false)
			{
				ZoomProvider.StartMoveImageArea(mousePoint);
			}

			// In move-all mode a press inside the shown image selects the first shape if none is
			// selected and starts moving every shape from the press point.
			if (MoveAllShapes)
			{
				if (ZoomProvider.ZoomRectangleScreen.Contains(mousePoint))
				{
					SelectFirstIfNoneSelected();
					foreach (Shape shapeLoop in shapes)
					{
						shapeLoop.SetInterActivePointStartMove(mousePointImage);
						shapeLoop.StartMove();
					}
				}
			}

			if (result.DoRedraw)
			{
				Redraw();
			}
		}

		/// <summary>
		/// Selects shapes[0] at its bounding box center; does nothing if a shape is already
		/// selected or the list is empty.
		/// </summary>
		protected virtual void SelectFirstIfNoneSelected()
		{
			if (GetSelectedShape() != null) {
				return;
			}

			if (shapes.Count < 1) {
				return;
			}

			var firstShape = shapes[0];
			firstShape.DoSelect(GraphicCalculations.GetCenterOfRectangle(firstShape.BoundingBox));
		}

		protected virtual void OnImageAreaMouseMove(object sender, MouseEventArgs e)
		{
			if (Image == null)
			{
				return;
			}
			
			Point mousePoint = new Point(e.X, e.Y);
			var mousePointImage = ZoomProvider.ScreenToImageConversion(mousePoint, true, true);

			// Runs before the button filter, so plain hovering with no button also reports
			// position and color, then stops.
			if(OnMouseAction != null)
			{
				OnMouseAction(mousePointImage, GetColorFromImagePoint(mousePointImage));
			}

			if (StopOnButtonEvent(e.Button))
			{
				return;
			}

			MouseActionResult result = new MouseActionResult();
			mouseActionHandler.OnMouseMove(mousePointImage, mousePoint, ref result);

			// A shape being created follows the mouse, and its change blocks image dragging for
			// this move.
			if (creationShape != null && creationShape.Change(mousePointImage))
			{
				result.DoSupressImageMove = true;
				result.DoRedraw = true;
			}

			if (ZoomProvider.ImageCanMove && result.DoSupressImageMove == false && ZoomProvider.MoveImageArea(mousePoint, ref moveDirections))
			{
				result.DoRedraw = true;
			}
			if (result.DoRedraw)
			{
				Redraw();
			}
		}

		/// <summary>
		/// IsChanging is read before the handler runs, so the pointer-scroll branch sees the
		/// shape's state at release.
		/// </summary>
		protected virtual void OnImageAreaMouseUp(object sender, MouseEventArgs e)
		{
			if (Image == null)
			{
				return;
			}

			if(StopOnButtonEvent(e.Button))
			{
				return;
			}
			
			Point mousePoint = new Point(e.X, e.Y);
			if (HasButtons && buttonContainer.OnMouseUp(e.X, e.Y))
			{
				return;
			}

			var shape = GetSelectedShape();
			bool isShapeChanging = false;
			if (shape != null)
			{
				isShapeChanging = shape.IsChanging;
			}

			var mousePointImage = ZoomProvider.ScreenToImageConversion(mousePoint, true, true);
			MouseActionResult result = new MouseActionResult();
			mouseActionHandler.OnMouseUp(mousePointImage, mousePoint, ref result);

			// If the image can move, the drag ends here with one last move. Otherwise, unless a
			// shape was changing, a release over a move pointer scrolls in that pointer's
			// direction.
			if (ZoomProvider.ImageCanMove)
			{
				if (ZoomProvider.MoveImageArea(mousePoint, ref moveDirections))
				{
					result.DoRedraw = true;
				}
				ZoomProvider.StopMoveImageArea();
			}
			else if(isShapeChanging == false)
			{
				ImageMoveDirection pointerMoveDirection = ZoomPointerHit(mousePoint);
				if (pointerMoveDirection != ImageMoveDirection.None)
				{
					moveDirections = ZoomProvider.Scroll(pointerMoveDirection);
					result.DoRedraw = true;
				}
			}

			if (result.DoRedraw)
			{
				Redraw();
			}
		}

		/// <summary>
		/// Only runs hit tests when no shape is being created; otherwise, and whenever nothing is
		/// hit, all shapes are unselected.
		/// </summary>
		protected virtual void OnImageAreaMouseClick(object sender, MouseEventArgs e)
		{
			if (Image == null)
			{
				return;
			}

			Point mousePoint = new Point(e.X, e.Y);
			if (CheckResponsitivity(mousePoint) == false)
			{
				return;
			}

			var mousePointImage = ZoomProvider.ScreenToImageConversion(mousePoint, true, true);
			MouseActionResult result = new MouseActionResult();

			bool shapeHit = false;
			if (creationShape == null)
			{
				// Walks from the last drawn shape backward, so topmost shapes are tested first.
				// Only the first hit can be selected, and only if it is in selectionCandidates,
				// because a miss clears the candidates and later hits then fail the Any check. A
				// hit that is not selected leaves selection unchanged and causes no redraw.
				foreach (Shape shapeLoop in shapes.Reverse<Shape>())
				{
					if (shapeLoop.HitTest(mousePointImage))
					{
						shapeHit = true;
						if (selectionCandidates.Any() == false || selectionCandidates.Contains(shapeLoop) == false)
						{
							selectionCandidates.Clear();
							continue;
						}
						selectionCandidates.Clear();
						UnselectAllShapes();
						shapeLoop.DoSelect(mousePointImage);
						// The selected shape moves to the end of the list so it draws on top and
						// is hit first next time.
						shapes.Remove(shapeLoop);
						shapes.Add(shapeLoop);
						ChangeButtonStates();
						FireSelectionStateChanged();
						result.DoRedraw = true;
						break;
					}
				}
			}

			if(shapeHit == false)
			{
				UnselectAllShapes();
				FireSelectionStateChanged();
				result.DoRedraw = true;
			}

			if (result.DoRedraw)
			{
				Redraw();
			}
		}

		/// <summary>
		/// Pointers are rebuilt here on each paint. South draws at the bottom edge, East at the
		/// left, North at the top and West at the right. For an 800x600 display at the origin, the
		/// bottom pointer is (400,585), (340,555), (460,555).
		/// </summary>
		protected virtual void DrawMovePointers(Graphics g)
		{
			if (moveDirections == ImageMoveDirection.None)
			{
				return;
			}

			Rectangle displayRectangle = pictureBox.DisplayRectangle;
			var center = new Point(displayRectangle.Left + displayRectangle.Width / 2,
				displayRectangle.Top + displayRectangle.Height / 2);

			if ((moveDirections & ImageMoveDirection.South) > 0)
			{
				zoomPointers[(int)MovePointerLocation.Bottom] = GetZoomPointer(
					new Point(center.X, displayRectangle.Bottom - PointerDistanceNear),
					new Point(center.X - PointerExtensionHalf, displayRectangle.Bottom - PointerDistanceFar),
					new Point(center.X + PointerExtensionHalf, displayRectangle.Bottom - PointerDistanceFar));
			}
			else
			{
				zoomPointers[(int)MovePointerLocation.Bottom] = null;
			}

			if ((moveDirections & ImageMoveDirection.East) > 0)
			{
				zoomPointers[(int)MovePointerLocation.Left] = GetZoomPointer(
					new Point(displayRectangle.Left + PointerDistanceNear, center.Y),
					new Point(displayRectangle.Left + PointerDistanceFar, center.Y - PointerExtensionHalf),
					new Point(displayRectangle.Left + PointerDistanceFar, center.Y + PointerExtensionHalf));
			}
			else
			{
				zoomPointers[(int)MovePointerLocation.Left] = null;
			}
			
			if ((moveDirections & ImageMoveDirection.North) > 0)
			{
				zoomPointers[(int)MovePointerLocation.Top] = GetZoomPointer(
					new Point(center.X, displayRectangle.Top + PointerDistanceNear),
					new Point(center.X - PointerExtensionHalf, displayRectangle.Top + PointerDistanceFar),
					new Point(center.X + PointerExtensionHalf, displayRectangle.Top + PointerDistanceFar));
			}
			else
			{
				zoomPointers[(int)MovePointerLocation.Top] = null;
			}

			if ((moveDirections & ImageMoveDirection.West) > 0)
			{
				zoomPointers[(int)MovePointerLocation.Right] = 	GetZoomPointer(
					new Point(displayRectangle.Right - PointerDistanceNear, center.Y),
					new Point(displayRectangle.Right - PointerDistanceFar, center.Y - PointerExtensionHalf),
					new Point(displayRectangle.Right - PointerDistanceFar, center.Y + PointerExtensionHalf));
			}
			else
			{
				zoomPointers[(int) MovePointerLocation.Right] = null;
			}

			foreach (Shapes.Triangle triangleLoop in zoomPointers) {
				if (triangleLoop == null) {
					continue;
				}

				triangleLoop.Draw();
			}
		}

		protected void OnImageAreaMouseWheel(object sender, MouseEventArgs e)
		{
			Zoom(e.Delta < 0);
		}

		/// <summary>
		/// Maps the first hit slot back to the flag that produced it: Top to North, Right to West,
		/// Bottom to South, Left to East.
		/// </summary>
		protected ImageMoveDirection ZoomPointerHit(Point screenPoint)
		{
			int i = 0;
			for (; i < zoomPointers.Count(); i++)
			{
				var zoomPointer = zoomPointers[i];
				if (zoomPointer == null) {
					continue;
				}

				if (ZoomPointerHitTest(screenPoint, zoomPointer))
				{
					switch((MovePointerLocation)i)
					{
						case MovePointerLocation.Top:
							return ImageMoveDirection.North;

						case MovePointerLocation.Right:
							return ImageMoveDirection.West;

						case MovePointerLocation.Bottom:
							return ImageMoveDirection.South;

						case MovePointerLocation.Left:
							return ImageMoveDirection.East;
					}
				}
			}

			return ImageMoveDirection.None;
		}

		private Point? GetActiveCenter()
		{
			Shape activeShape = GetActiveShape();
			if(activeShape == null)
			{
				return null;
			}

			return GraphicCalculations.GetCenterOfRectangle(activeShape.BoundingBox);
		}

		protected bool StopOnButtonEvent(MouseButtons state)
		{
			// True for middle or extra buttons, no button, or several buttons pressed at once.
			return state != MouseButtons.Left && state != MouseButtons.Right;
		}

		private bool ZoomPointerHitTest(Point p, Shapes.Triangle zoomPointer)
		{
			int tolerance = 5;
			// Tests against the triangle's bounding box grown by 5 pixels on each side; Right-1
			// and Bottom-1 are the last pixels inside it.
			return p.X >= zoomPointer.BoundingBox.Left - tolerance && p.X <= zoomPointer.BoundingBox.Right - 1 + tolerance && p.Y >= zoomPointer.BoundingBox.Top - tolerance && p.Y <= zoomPointer.BoundingBox.Bottom - 1 + tolerance;
		}

		protected bool PointIsOutOfImageScope(Point imagePoint)
		{
			// True outside 0..Width-1 by 0..Height-1; image must not be null.
			return imagePoint.X < 0 || imagePoint.Y < 0 ||imagePoint.X >= image.Width || imagePoint.Y >= image.Height;
		}

		#endregion

		protected ImageUI.Shapes.Triangle GetZoomPointer(Point p1, Point p2, Point p3)
		{
			return new ImageUI.Shapes.Triangle(p1, p2, p3, drawingStrategie, Color.LightGray)
			{
				Alpha = 160,
				OutlineColor = Color.DimGray,
				OutlineThickness = 2
			};
		}

		/// <summary>
		/// Rotation is applied in place before the size comparison, so the rotated size is
		/// compared. The old image is disposed only when doDisposeOldImage is true.
		/// </summary>
		protected virtual void SetNewImage(Bitmap newImage, bool doDisposeOldImage, bool doApplyRotation)
		{
			Rotation4 rotationIndex = CurrentRotationIndex;
			if(doApplyRotation)
			{
				RotateImage(newImage, rotationIndex);
			}
			
			bool isDifferentImageSize = image == null || image.Size != newImage.Size;
			if(image != null && doDisposeOldImage)
			{
				image.Dispose();
				image = null;
			}
			image = newImage;

			HandleImageUpdate(isDifferentImageSize);
		}

		protected static void RotateImage(Bitmap imageToRotate, Rotation4 rotationIndex)
		{
			// RotateFlip changes the passed bitmap itself rather than returning a new one.
			imageToRotate.RotateFlip(RotateFlipTypeFromImageRotation(rotationIndex));	
		}

		

		/// <summary>
		/// Returns null when there is no image, retrieval is disabled or the format is not one of
		/// the four listed; otherwise it locks just the one pixel for reading.
		/// </summary>
		private Color? GetColorFromImagePoint(Point imagePoint)
		{
            Bitmap imageToTest = image;
			if (imageToTest == null || DisableRetrieveColorOnMouseMove)
			{
				return null;
			}

            // See allowed formats of GetPixelRgb()
            if (imageToTest.PixelFormat != PixelFormat.Format32bppArgb && 
		        imageToTest.PixelFormat != PixelFormat.Format32bppRgb && 
		        imageToTest.PixelFormat != PixelFormat.Format32bppPArgb && 
		        imageToTest.PixelFormat != PixelFormat.Format8bppIndexed)
			{
				return null;
			}

			Color? color = null;
			BitmapData bmpData = imageToTest.LockBits(new Rectangle(imagePoint.X, imagePoint.Y, 1, 1), ImageLockMode.ReadOnly, image.PixelFormat);

            unsafe
            {
                if (imageToTest.PixelFormat == PixelFormat.Format8bppIndexed)
                {
                    byte* currentPixel = (byte*)bmpData.Scan0;
                    // The 8-bit index is used as a gray level, and the palette is not read.
                    var value = *currentPixel;
                    color = Color.FromArgb(value, value, value);
                }
                else
                {
                    int* currentPixel = (int*)bmpData.Scan0;
                    // Read as a little-endian int, the bytes are blue low, then green, then red,
                    // with alpha ignored: 0xFF336699 gives R 0x33, G 0x66, B 0x99.
                    uint value = (uint)*currentPixel;
                    uint value2 = (value >> 16) & 0xff;
                    uint value1 = (value >> 8) & 0xff;
                    uint value0 = (value) & 0xff;
                    color = Color.FromArgb((byte)value2, (byte)value1, (byte)value0);

                }
            }

			imageToTest.UnlockBits(bmpData);
			return color;
		}

        /// <summary>
        /// Image attributes passed to the overlay DrawImage call during paint.
        /// </summary>
        protected System.Drawing.Imaging.ImageAttributes overlayOpaqueness = ImageAttributeCreator.Instance.Get(0.7f);
    }
}

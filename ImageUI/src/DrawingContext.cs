/*
 * Declares the state shared by the drawing context partials: the shape list, the drawing strategy,
 * the button state object and the creation and selection bookkeeping. It also declares the
 * abstract operations that subclasses supply for redrawing, zooming, accepting created shapes and
 * recomputing button states, which the other members call after changes.
 */
using System.Collections.Generic;
using System.Drawing;
using ImageUI.MouseActions;
using ImageUI.Shapes;
using ImageUI.Strategies;
using Rectangle = System.Drawing.Rectangle;

namespace ImageUI {
	public abstract partial class DrawingContext {

		#region member fields

		protected IList<Shape> shapes = new List<Shape>();

		/// <summary>
		/// Not set here; a subclass must assign it before shapes are created, since every shape
		/// constructor and ZoomProvider use it.
		/// </summary>
		protected IDrawingStrategy drawingStrategie;

		protected ButtonsActiveState buttonsActiveState = new ButtonsActiveState();

		protected IMouseActionHandler mouseActionHandler;

		protected ShapeCreationState currentShapeCreationState;

		protected IList<Shape> selectionCandidates = new List<Shape>();

		protected Point shapeCreationStartPoint;

		protected Shape creationShape;

		protected Shape shapeCandidate;

		/// <summary>
		/// Compared with RotationToggleIndex to decide whether the detail view rotation still has
		/// to be applied.
		/// </summary>
		protected int appliedDetailViewRotationIndex;

		#endregion

		public abstract void Redraw();

		public abstract void Redraw(Rectangle invalidationRectangle, int extent);

		public abstract void Zoom(bool? zoomOut);

		public abstract void AcceptCreatedShape();

		public abstract void SetShapeOutlineThickness(Shape shape);

		public abstract void ChangeSizeMode(bool showFullSize);

		protected abstract Point GetPreferredLocation(Point center, int distance);
		public abstract void ChangeButtonStates();
		public abstract Shape GetActiveShape();

	}
}

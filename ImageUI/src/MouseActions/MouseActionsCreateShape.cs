using System;
using System.Drawing;
using ImageUI.Shapes;
using Rectangle = System.Drawing.Rectangle;

namespace ImageUI.MouseActions {
	/// <summary>
	/// Places measurement zones by a click: a repeat zone is one reticle of InitialShapeSize at
	/// the point, a dual zone adds a second one towards the image centre and a connector. A press on
	/// the zone being created moves the reticle (or, on the connector, both) under it; a press
	/// elsewhere places the zone anew.
	/// </summary>
	public class MouseActionsCreateShape : IMouseActionHandler {
		private readonly DrawingContext drawingContext;
		private bool movingCreationShape;

		public MouseActionsCreateShape(DrawingContext drawingContext) {
			this.drawingContext = drawingContext;
		}

		public Action OnShapeMoved { get; set; }

		public void OnMouseDown(Point imagePoint, Point screenPoint, ref MouseActionResult result) {
			result.DoRedraw = true;
			Shape creationShape = drawingContext.CreationShape;
			if (creationShape != null && creationShape.HitTest(imagePoint)) {
				creationShape.DoSelect(imagePoint);
				creationShape.SetInterActivePointStartMove(imagePoint);
				creationShape.StartMove();
				movingCreationShape = true;
				return;
			}
			int size = drawingContext.InitialShapeSize;
			drawingContext.StartShapeCreation(imagePoint);
			drawingContext.CreationShape = drawingContext.CreateShape(new Rectangle(imagePoint.X - size / 2, imagePoint.Y - size / 2, size, size), true);
		}

		public void OnMouseMove(Point imagePoint, Point screenPoint, ref MouseActionResult result) {
			if (movingCreationShape) {
				result.DoSupressImageMove = true;
				result.DoRedraw = drawingContext.CreationShape.MoveTo(imagePoint);
			}
		}

		public void OnMouseUp(Point imagePoint, Point screenPoint, ref MouseActionResult result) {
			drawingContext.CreationShape?.StopMove();
			drawingContext.ShapeCreationStarted = false;
			movingCreationShape = false;
			result.DoRedraw = true;
		}
	}
}

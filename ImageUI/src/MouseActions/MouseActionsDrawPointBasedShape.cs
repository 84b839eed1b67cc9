using System;
using System.Drawing;
using ImageUI.Shapes;
using Rectangle = System.Drawing.Rectangle;

namespace ImageUI.MouseActions {
	/// <summary>
	/// Creates polygons by clicks: the first click starts an empty polygon, each click adds a
	/// point, and a press near a point of it drags that point instead.
	/// </summary>
	public class MouseActionsDrawPointBasedShape : IMouseActionHandler {
		private readonly DrawingContext drawingContext;

		public MouseActionsDrawPointBasedShape(DrawingContext drawingContext) {
			this.drawingContext = drawingContext;
		}

		public Action OnShapeMoved { get; set; }

		public void OnMouseDown(Point imagePoint, Point screenPoint, ref MouseActionResult result) {
			result.DoRedraw = true;
			Shape creationShape = drawingContext.CreationShape;
			if (creationShape != null && creationShape.StartMovingGrip(imagePoint)) {
				return;
			}
			if (creationShape == null) {
				drawingContext.StartShapeCreation(imagePoint);
				creationShape = drawingContext.CreationShape = drawingContext.CreateShape(Rectangle.Empty, true);
			}
			creationShape.AddPoint(imagePoint);
		}

		public void OnMouseMove(Point imagePoint, Point screenPoint, ref MouseActionResult result) {
		}

		public void OnMouseUp(Point imagePoint, Point screenPoint, ref MouseActionResult result) {
			drawingContext.CreationShape?.StopMovingGrip(true);
			result.DoRedraw = true;
		}
	}
}

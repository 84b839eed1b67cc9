using System;
using System.Collections.Generic;
using System.Drawing;
using ImageUI.Shapes;
using Rectangle = System.Drawing.Rectangle;

namespace ImageUI.MouseActions {
	/// <summary>
	/// Creates rectangles and ellipses: a drag spans the new shape from the press, a click alone
	/// makes one of InitialShapeSize around the point. The shape stays the creation shape, to be
	/// reshaped by its corner grips or moved, until the next one starts and it is accepted.
	/// </summary>
	public class MouseActionsDrawRectangleBasedShape : IMouseActionHandler {
		private readonly DrawingContext drawingContext;
		private bool movingCreationShape;

		public MouseActionsDrawRectangleBasedShape(DrawingContext drawingContext) {
			this.drawingContext = drawingContext;
		}

		public Action OnShapeMoved { get; set; }

		public void OnMouseDown(Point imagePoint, Point screenPoint, ref MouseActionResult result) {
			result.DoRedraw = true;
			Shape creationShape = drawingContext.CreationShape;
			if (creationShape != null && creationShape.StartMovingGrip(imagePoint)) {
				return;
			}
			if (creationShape != null && creationShape.HitTest(imagePoint)) {
				creationShape.SetInterActivePointStartMove(imagePoint);
				creationShape.StartMove();
				movingCreationShape = true;
				return;
			}
			// The previous creation shape stays painted as candidate until the new one is made.
			drawingContext.StartShapeCreation(imagePoint);
			drawingContext.CreationShape = null;
		}

		public void OnMouseMove(Point imagePoint, Point screenPoint, ref MouseActionResult result) {
			if (movingCreationShape) {
				result.DoRedraw = drawingContext.CreationShape.MoveTo(imagePoint);
			} else if (drawingContext.ShapeCreationStarted) {
				Rectangle box = GraphicCalculations.GetRectangleFromPoints(new List<Point> { drawingContext.ShapeCreationStartPoint, imagePoint });
				drawingContext.CreationShape = drawingContext.CreateShape(box, true);
				result.DoRedraw = true;
			}
		}

		public void OnMouseUp(Point imagePoint, Point screenPoint, ref MouseActionResult result) {
			result.DoRedraw = true;
			Shape creationShape = drawingContext.CreationShape;
			creationShape?.StopMovingGrip(true);
			creationShape?.StopMove();
			movingCreationShape = false;
			if (!drawingContext.ShapeCreationStarted) {
				return;
			}
			drawingContext.ShapeCreationStarted = false;
			if (creationShape == null || !creationShape.IsValid) {
				int size = drawingContext.InitialShapeSize;
				Point start = drawingContext.ShapeCreationStartPoint;
				drawingContext.CreationShape = drawingContext.CreateShape(new Rectangle(start.X - size / 2, start.Y - size / 2, size, size), true);
			}
			drawingContext.AcceptShape(drawingContext.ShapeCandidate);
			drawingContext.ShapeCandidate = null;
		}
	}
}

using System;
using System.Drawing;
using ImageUI.Shapes;

namespace ImageUI.MouseActions {
	/// <summary>
	/// No shape is created. A press on a grip of the selected shape drags the grip, a press on the
	/// selected shape moves it, any other press drags the image. The shapes under the press become
	/// the selection candidates, which a click then selects; a drag leaves them out. While all
	/// shapes move together, every press moves them all.
	/// </summary>
	public class MouseActionsDefault : IMouseActionHandler {
		/// <summary>
		/// Screen pixels the mouse may stray from the press before it counts as a drag.
		/// </summary>
		private const int ClickTolerance = 3;

		private readonly DrawingContext drawingContext;
		private Point pressScreenPoint;
		private bool shapeMoved;

		public MouseActionsDefault(DrawingContext drawingContext) {
			this.drawingContext = drawingContext;
		}

		public Action OnShapeMoved { get; set; }

		public void OnMouseDown(Point imagePoint, Point screenPoint, ref MouseActionResult result) {
			pressScreenPoint = screenPoint;
			shapeMoved = false;
			drawingContext.SelectionCandidates = drawingContext.GetHitShape(imagePoint);
			if (drawingContext.MoveAllShapes) {
				return;
			}
			Shape selectedShape = drawingContext.GetSelectedShape();
			if (selectedShape != null && selectedShape.StartMovingGrip(imagePoint)) {
				drawingContext.ShapeCandidate = selectedShape;
			} else if (selectedShape != null && selectedShape.IsMoveable && selectedShape.HitTest(imagePoint)) {
				selectedShape.SetInterActivePointStartMove(imagePoint);
				selectedShape.StartMove();
				drawingContext.ShapeCandidate = selectedShape;
			} else {
				result.DoSupressImageMove = false;
			}
			result.DoRedraw = true;
		}

		public void OnMouseMove(Point imagePoint, Point screenPoint, ref MouseActionResult result) {
			if (Math.Abs(screenPoint.X - pressScreenPoint.X) > ClickTolerance || Math.Abs(screenPoint.Y - pressScreenPoint.Y) > ClickTolerance) {
				drawingContext.SelectionCandidates.Clear();
			}
			if (drawingContext.MoveAllShapes) {
				foreach (Shape shape in drawingContext.Shapes) {
					shapeMoved |= shape.MoveTo(imagePoint);
				}
				result.DoRedraw = shapeMoved;
				return;
			}
			Shape candidate = drawingContext.ShapeCandidate;
			if (candidate == null) {
				return;
			}
			result.DoSupressImageMove = true;
			result.DoRedraw = true;
			shapeMoved |= candidate.Change(imagePoint) || candidate.MoveTo(imagePoint);
		}

		public void OnMouseUp(Point imagePoint, Point screenPoint, ref MouseActionResult result) {
			foreach (Shape shape in drawingContext.Shapes) {
				shape.StopMove();
			}
			Shape candidate = drawingContext.ShapeCandidate;
			if (candidate != null) {
				candidate.StopMovingGrip(true);
				candidate.StopMove();
				drawingContext.ShapeCandidate = null;
				result.DoRedraw = true;
			}
			if (shapeMoved) {
				shapeMoved = false;
				OnShapeMoved?.Invoke();
			}
		}
	}
}

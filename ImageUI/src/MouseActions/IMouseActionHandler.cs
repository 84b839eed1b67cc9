using System;
using System.Drawing;

namespace ImageUI.MouseActions {
	/// <summary>
	/// What the mouse does in one creation state. The drawing context hands each event on with the
	/// point in image and in screen coordinates; the handler tells through the result whether the
	/// image may be dragged and whether to redraw.
	/// </summary>
	public interface IMouseActionHandler {
		void OnMouseDown(Point imagePoint, Point screenPoint, ref MouseActionResult result);

		void OnMouseMove(Point imagePoint, Point screenPoint, ref MouseActionResult result);

		void OnMouseUp(Point imagePoint, Point screenPoint, ref MouseActionResult result);

		/// <summary>
		/// Called after the mouse has moved a shape.
		/// </summary>
		Action OnShapeMoved { get; set; }
	}
}

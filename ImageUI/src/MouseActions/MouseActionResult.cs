namespace ImageUI.MouseActions {
	/// <summary>
	/// DoSupressImageMove keeps the mouse from dragging the image; DoRedraw asks for a repaint.
	/// </summary>
	public struct MouseActionResult {
		public bool DoSupressImageMove;
		public bool DoRedraw;
	}
}

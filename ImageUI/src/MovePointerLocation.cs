namespace ImageUI {
	/// <summary>
	/// The slot of a move arrow at the edges of the display, as index into the four arrows.
	/// </summary>
	public enum MovePointerLocation {
		Top = 0,
		Right = 1,
		Bottom = 2,
		Left = 3
	}
}

using System;

namespace ImageUI {
	/// <summary>
	/// Edges of the display beyond which more of the zoomed image lies, named as the move arrows
	/// draw them: North the top, South the bottom, East the left and West the right edge. Scrolling
	/// in a direction brings that part of the image into view.
	/// </summary>
	[Flags]
	public enum ImageMoveDirection {
		None = 0,
		North = 1,
		East = 2,
		South = 4,
		West = 8
	}
}

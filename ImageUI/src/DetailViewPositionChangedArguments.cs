/*
 * Holds the bounding box and center before a shift, and the shift itself.
 */
using System.Drawing;

namespace ImageUI
{
	public class DetailViewPositionChangedArguments
	{
		public Rectangle BoundingBoxBeforeShift { get; set; }
		public Point CenterBeforeShift { get; set; }
		public Point Shift { get; set; }
	}
}

/*
 * Extension returning a copy of a colour with only alpha replaced.
 */
using System.Windows.Media;

namespace TubeWpfControls
{
	public static class TransparencySetter
	{
		public static Color SetTransparency(this Color cur, byte A)
		{
			return Color.FromArgb(A, cur.R, cur.G, cur.B);
		}
	}
}

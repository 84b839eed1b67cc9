/*
 * Variant of the bookmarks adorner that uses the element's whole width with no side inset: the
 * scale is ActualWidth divided by Maximum, taken from the parent control state when present and
 * otherwise from the data's Parent. At width 800 and Maximum 4000 the scale is 0.2, so position
 * 1000 is drawn at x 200. Rendering is skipped while hidden or before any data arrives.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using TubeContracts.Rollmap;
using TubeSystem.Objects;

namespace TubeWpfControls
{
    public class nqWPFBookmarksFullAdorner : nqWPFBookmarksAdorner
    {
        public nqWPFBookmarksFullAdorner(UIElement adornedElement, IWpfRollMapControlState aParentAsControlState)
            : base(adornedElement, aParentAsControlState)
        {

        }

        protected override void OnRender(DrawingContext dc)
        {
            if (this.Visibility != Visibility.Visible)
                return;
            if (bookmarksData == null)
                return;
            IWpfRollMapControlState parentAsControlState = ParentAsControlState;
            if (parentAsControlState != null)
                controlState_Maximum = parentAsControlState.Maximum;
            else
                controlState_Maximum = bookmarksData.Parent.Maximum;

            double height = this.ActualHeight;
            double defectSign = height - 3;
            double defectZero = height / 2;
            double hiddenArea = 0;
            double wsf = this.ActualWidth / controlState_Maximum;

            DrawBookmarks(bookmarksData, dc, defectZero, wsf, hiddenArea, 0, reverseDirection);
        }
    }
}

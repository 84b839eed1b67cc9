/*
 * Adorner that paints defect bookmark data over an element in three layers: black bars for off/on
 * ranges, red bars for defect positions with neighbouring positions merged into one bar, and thin
 * blue vertical lines for reference positions, drawn in that order so references end up on top.
 * NotifyUpdate stores the data and requests a repaint on the UI thread; OnRender computes a pixel
 * scale and calls DrawBookmarks, which reads each collection under its own lock from the data
 * object. Every position maps to x = start + position × scale, clamped between start and
 * ActualWidth − start.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
using TubeContracts.Rollmap;
using TubeSystem.Objects;

namespace TubeWpfControls
{
	public class nqWPFBookmarksAdorner : Adorner, IDefectBookmarksPresenter, IDisposable
	{
		#region Brushes & Pens

		Pen defectDrawingPen;
		Pen referenceDrawingPen;
		Pen offonDrawingPen;

		protected internal const double defectDrawingMargin = 3d;
		private const double defectDrawingStrength = 1;
		private const double defectDrawingStrengthHalf = .5;
		private const double referenceDrawingMargin = 1d;
		private const double referenceDrawingStrength = 3;
		private const double offonDrawingMargin = 10d;
		private const double offonDrawingStrength = 1;
		private const double offonDrawingStrengthHalf = .5;
		private const double drawingOpacity = .5;
		Brush defectDrawingBrush;
		Brush referenceDrawingBrush;
		Brush offonDrawingBrush;
		#endregion

		#region Object definitions & Const...
		protected IWpfRollMapControlState ParentAsControlState;
		double xStart = 12.5;
		/// <summary>
		/// OnRender keeps this many pixels free in total, half at each side, as both the start
		/// offset and the reduction of the usable width.
		/// </summary>
		double xSubstract = 25;
		StreamGeometry sg = new StreamGeometry();
		/// <summary>
		/// Mirrors x about a vertical line; it is replaced on each resize so the axis is the
		/// centre, e.g. x 100 becomes 400 at width 500.
		/// </summary>
		ScaleTransform xMirror = new ScaleTransform(-1, 1, 0, 0);
		StreamGeometryContext ctx;
		protected double controlState_Maximum = 1;
		protected bool reverseDirection;
		protected TubeSystem.Objects.nqDefectBookmarksData bookmarksData;
		
		/// <summary>
		/// Null when no data was given or when the data passed to NotifyUpdate was not a
		/// nqDefectBookmarksData.
		/// </summary>
		protected virtual TubeSystem.Objects.nqDefectBookmarksData BookmarksData
		{
			get
			{
				return bookmarksData == null ? null : bookmarksData;
			}
		}
		#endregion

		#region init/dispose...
		public nqWPFBookmarksAdorner(UIElement adornedElement, IWpfRollMapControlState aParentAsControlState)
			: base(adornedElement)
		{
			ParentAsControlState = aParentAsControlState;
			
			defectDrawingBrush = new SolidColorBrush(Colors.Red);
			defectDrawingBrush.Opacity = drawingOpacity;
			// Brushes and pens are frozen, which makes them read-only and lets WPF skip change
			// tracking.
			defectDrawingBrush.Freeze();

			referenceDrawingBrush = new SolidColorBrush(Colors.Blue);
			referenceDrawingBrush.Opacity = drawingOpacity;
			referenceDrawingBrush.Freeze();

			offonDrawingBrush = new SolidColorBrush(Colors.Black);
			offonDrawingBrush.Opacity = drawingOpacity;
			offonDrawingBrush.Freeze();

			defectDrawingPen = new Pen(defectDrawingBrush, 12);
			defectDrawingPen.Freeze();
			referenceDrawingPen = new Pen(referenceDrawingBrush, 3); 
			referenceDrawingPen.Freeze();
			offonDrawingPen = new Pen(offonDrawingBrush, 12);
			offonDrawingPen.Freeze();

			SizeChanged += nqWPFTrackCanvas_SizeChanged;
		}

		void nqWPFTrackCanvas_SizeChanged(object sender, SizeChangedEventArgs e)
		{

			// A horizontal line stroked at height − 6 fills the full height except 3 px at top and
			// bottom; off/on bars leave 10 px. Before the first resize the pens are 12 px wide.
			defectDrawingPen = new Pen(defectDrawingBrush, e.NewSize.Height - 6);
			defectDrawingPen.Freeze();
			offonDrawingPen = new Pen(offonDrawingBrush, e.NewSize.Height - 20);
			offonDrawingPen.Freeze();
			xMirror = new ScaleTransform(-1, 1, e.NewSize.Width / 2, 0);
		}

		#endregion

		#region Rendering, updates...
		protected override void OnRender(DrawingContext dc)
		{
			if(this.Visibility != Visibility.Visible)
				return;
			IWpfRollMapControlState parentAsControlState = ParentAsControlState;
			if (parentAsControlState != null)
			{
				double height = this.ActualHeight;
				double defectSign = height - 3;
				double defectZero = height/2;
				
				double actualWidth = this.ActualWidth;
				double hiddenArea = parentAsControlState.VirtualWidth / parentAsControlState.CurrentDefectSize / 2d;
				// Pixels per data unit: at width 525 and Maximum 1000, (525 − 25) / 1000 = 0.5, so
				// position 400 lands at 12.5 + 200 = 212.5.
				double wsf = (actualWidth - xSubstract) / parentAsControlState.Maximum;

				DrawBookmarks(bookmarksData, dc, defectZero, wsf, hiddenArea, xSubstract / 2, reverseDirection);
			}
		}
		#endregion

		#region Drawers
		protected internal void DrawBookmarks(TubeSystem.Objects.nqDefectBookmarksData aDefectBookmarksData, DrawingContext aDC, double aVCenter, double aWidthScaleFactor, double aHiddenArea, double aStartX, bool aReverseDirection)
		{
			if (aDefectBookmarksData == null)
				return;
			// Mirroring follows the data's own ReverseDirection flag; the transform is popped at
			// the end so later drawing is unaffected.
			if (aDefectBookmarksData.ReverseDirection)
				aDC.PushTransform(xMirror);
			object offOnBookmarksSyncRoot = aDefectBookmarksData.offOnBookmarksLock;
			bool offOnBookmarksSyncRootEnter = false;
			try
			{
				// Each collection is drawn under its data lock so another thread can't change the
				// list mid-draw; Exit runs only if Enter actually took the lock.
				Monitor.Enter(offOnBookmarksSyncRoot, ref offOnBookmarksSyncRootEnter);
				DrawOffOnBookmarkCollection(aDefectBookmarksData.InspectionOffOnCollection, aDC, offonDrawingPen, aVCenter, aWidthScaleFactor, aHiddenArea, aStartX);
			}
			finally
			{
				if (offOnBookmarksSyncRootEnter)
					Monitor.Exit(offOnBookmarksSyncRoot);
			}
			object defectBookmarksSyncRoot = aDefectBookmarksData.defectBookmarksLock;
			bool defectBookmarksSyncRootEnter = false;
			try
			{
				Monitor.Enter(defectBookmarksSyncRoot, ref defectBookmarksSyncRootEnter);
				DrawDefectBookmarkCollection(aDefectBookmarksData.RedCollection, false, aDC, defectDrawingPen, aVCenter, aWidthScaleFactor, aHiddenArea, aStartX);
			}
			finally
			{
				if (defectBookmarksSyncRootEnter)
					Monitor.Exit(defectBookmarksSyncRoot);
			}
			object referenceBookmarksSyncRoot = aDefectBookmarksData.referenceBookmarksLock;
			bool referenceBookmarksSyncRootEnter = false;
			try
			{
				Monitor.Enter(referenceBookmarksSyncRoot, ref referenceBookmarksSyncRootEnter);
				// References get the full element height rather than the vertical centre.
				DrawReferenceBookmarkCollection(aDefectBookmarksData.BlueCollection, aDC, referenceDrawingPen, ActualHeight, aWidthScaleFactor, aHiddenArea, aStartX);
			}
			finally
			{
				if (referenceBookmarksSyncRootEnter)
					Monitor.Exit(referenceBookmarksSyncRoot);
			}

			if (aDefectBookmarksData.ReverseDirection)
				aDC.Pop();
		}
		/// <summary>
		/// Each position becomes a 1 px stretch [x − 0.5, x + 0.5] at the vertical centre; a
		/// stretch beginning a pixel or more (less 1e-12 slack for rounding) past the previous end
		/// starts a new figure, otherwise it extends the current one. Positions at x 10, 11 and 14
		/// give two bars, 9.5–11.5 and 13.5–14.5. Runs form in list order, so only entries next to
		/// each other in the list merge.
		/// </summary>
		private void DrawDefectBookmarkCollection(List<double> aDefectBookmarksCollection, bool aDrawEndTiles, DrawingContext aDC, Pen aPen, double aVCenter, double aWidthScaleFactor, double aHiddenArea, double aStartX)
		{
			sg = new StreamGeometry();
			ctx = sg.Open();
			double pathPxStart = Double.MaxValue;
			double pathPxEnd = Double.MinValue;
			double maxPos = ActualWidth - aStartX;
			bool drawSignal = false;
			int beginSpots = 0;
			int jn = 0;
			foreach (var sp in aDefectBookmarksCollection)
			{
				double start = aStartX + sp * aWidthScaleFactor;
				if (start < aStartX) start = aStartX;
				if (start > maxPos) start = maxPos;
				pathPxStart = start - 0.5;
				// The first entry always passes, since pathPxEnd starts at Double.MinValue.
				if (pathPxStart > pathPxEnd + 1 - 1e-12)
				{
					if (pathPxEnd != Double.MinValue)
					{
						// Closes the previous run at its last end before the new figure begins.
						ctx.LineTo(new Point(pathPxEnd, aVCenter), true, false);
						if (pathPxEnd == (aStartX + 0.5))
							beginSpots = jn;
					}
					ctx.BeginFigure(new Point(pathPxStart, aVCenter), false, false);
					drawSignal = true;
					jn = 0;
				}
				jn = jn + 1;
				pathPxEnd = start + 0.5;
			}
			// True only when the list had at least one entry; the last run is closed here.
			if (drawSignal && pathPxStart != double.MaxValue)
			{
				ctx.LineTo(new Point(pathPxEnd, aVCenter), true, false);
			}
			if (aDrawEndTiles)
			{
				if (jn > 1)
				{
					ctx.BeginFigure(new Point(maxPos, aVCenter), false, false);
					ctx.LineTo(new Point(ActualWidth, aVCenter), true, false);
				}
				if (beginSpots > 1)
				{
					ctx.BeginFigure(new Point(0, aVCenter), false, false);
					ctx.LineTo(new Point(aStartX, aVCenter), true, false);
				}
			}
			ctx.Close();
			sg.Freeze();
			aDC.DrawGeometry(null, aPen, sg);
		}

		/// <summary>
		/// Draws one bar per off/on pair from the clamped Off to the clamped On position, widened
		/// by half a pixel at each end; an empty list draws nothing.
		/// </summary>
		private void DrawOffOnBookmarkCollection(List<nqOffOn> aOffOnBookmarksCollection, DrawingContext aDC, Pen aPen, double aVCenter, double aWidthScaleFactor, double aHiddenArea, double aStartX)
		{
			if (aOffOnBookmarksCollection.Count > 0)
			{
				sg = new StreamGeometry();
				ctx = sg.Open();
				double maxPos = ActualWidth - aStartX;
				foreach (var sp in aOffOnBookmarksCollection)
				{
					var off = sp.Off;
					double start = aStartX + off * aWidthScaleFactor;
					if (start < aStartX) start = aStartX;
					if (start > maxPos) start = maxPos;
					var on = sp.On;
					double end = aStartX + on * aWidthScaleFactor;
					if (end < aStartX) end = aStartX;
					if (end > maxPos) end = maxPos;
					var pathPxStart = start - 0.5;
					var pathPxEnd = end + 0.5;
					ctx.BeginFigure(new Point(pathPxStart, aVCenter), false, false);
					ctx.LineTo(new Point(pathPxEnd, aVCenter), true, false);
				}
				ctx.Close();
				sg.Freeze();
				aDC.DrawGeometry(null, aPen, sg);
			}
		}
		/// <summary>
		/// One vertical line per position at the clamped x, from 1 px below the top to 1 px above
		/// the bottom.
		/// </summary>
		private void DrawReferenceBookmarkCollection(List<double> aReferenceBookmarksCollection, DrawingContext aDC, Pen aPen, double aActualHeight, double aWidthScaleFactor, double aHiddenArea, double aStartX)
		{
			sg = new StreamGeometry();
			ctx = sg.Open();
			double maxPos = ActualWidth - aStartX;
			foreach (var sp in aReferenceBookmarksCollection)
			{
				double pos = aStartX + sp * aWidthScaleFactor;
				if (pos < aStartX) pos = aStartX;
				if (pos > maxPos) pos = maxPos;
				
				double PathPx = pos;
				ctx.BeginFigure(new Point(PathPx, referenceDrawingMargin), false, false);
				ctx.LineTo(new Point(PathPx, aActualHeight - referenceDrawingMargin), true, false);
			}
			ctx.Close();
			sg.Freeze();
			aDC.DrawGeometry(null, aPen, sg);
		}
		#endregion

		public void NotifyUpdate(bool aReverseDirection, TubeContracts.Rollmap.IDefectBookmarksData aDefectBookmarksData)
		{
			reverseDirection = aReverseDirection;
			// Any other IDefectBookmarksData implementation becomes null, and the next render then
			// draws nothing.
			bookmarksData = aDefectBookmarksData as
				TubeSystem.Objects.nqDefectBookmarksData;
			// Off the UI thread, Invoke blocks the caller until InvalidateVisual has run on the UI
			// thread.
			if (Dispatcher.CheckAccess())
				InvalidateVisual();
			else
				Dispatcher.Invoke(new Action(InvalidateVisual), DispatcherPriority.Normal);
		}

		#region IDisposable implementation
		private bool disposed;
		/// <summary>
		/// Only records that disposal ran; nothing else is released.
		/// </summary>
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
		protected virtual void Dispose(bool disposing)
		{
			if (!disposed)
			{
				disposed = true;
			}
		}
		~nqWPFBookmarksAdorner()
		{
			Dispose(false);
		}
		#endregion
	}
}

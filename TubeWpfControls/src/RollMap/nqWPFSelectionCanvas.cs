using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TubeSystem.Objects;

namespace TubeWpfControls.RollMap
{
    /// <summary>
    /// A layer over the tick bar on which a region is selected by dragging with the left button: the
    /// selection rectangle with its symbol follows the mouse, and on release RegionDefined reports it in
    /// tick bar pixels. FillHeight and FillWidth stretch the region over the whole tick bar. The tick bar
    /// hands on its mouse events through MouseDown, MouseMove and MouseUp; the layer itself is not hit.
    /// A release after moving an edge of the selected user waste zone confirms the move and reports the
    /// zone's new region through MaybeRegionChangeConfirmed.
    /// </summary>
    public class nqWPFSelectionCanvas : Canvas
    {
        private readonly nqWPFCustomTickBar tickBar;
        private readonly nqWPFRollMapControl rollMap;
        private Point? downPoint;
        private Rect region;
        private Visibility restingVisibility;

        public SelectionRectangle dragSelectionBorder;

        public event DefinitionEventHandler RegionDefined;
        public event DefinitionEventHandler MaybeRegionChangeConfirmed;

        public nqWPFSelectionCanvas(nqWPFCustomTickBar aTickBar, nqWPFRollMapControl aRollMap, SelectionSymbol aSymbol)
        {
            tickBar = aTickBar;
            rollMap = aRollMap;
            IsHitTestVisible = false;
            dragSelectionBorder = new SelectionRectangle { Symbol = aSymbol, SymbolMode = SelectionSymbolMode.Plus, Visibility = Visibility.Collapsed };
            Children.Add(dragSelectionBorder);
        }

        /// <summary>
        /// True while a region is being dragged.
        /// </summary>
        public bool IsDraggingSelectionRect { get; private set; }

        public bool IsDraggingEnabled { get; set; }

        public bool FillHeight { get; set; }

        public bool FillWidth { get; set; }

        /// <summary>
        /// The upper and lower edge of the last region in tick bar pixels.
        /// </summary>
        public double Top { get { return region.Top; } }

        public double Bottom { get { return region.Bottom; } }

        public new void MouseDown(MouseButtonEventArgs e)
        {
            downPoint = (e.ChangedButton == MouseButton.Left && IsDraggingEnabled) ? tickBar.GetSelectionPoint(e) : (Point?)null;
        }

        public new void MouseMove(MouseEventArgs e)
        {
            if (downPoint == null || e.LeftButton != MouseButtonState.Pressed)
                return;
            Point start = downPoint.Value, point = tickBar.GetSelectionPoint(e);
            if (!IsDraggingSelectionRect)
            {
                if (Math.Abs(point.X - start.X) < SystemParameters.MinimumHorizontalDragDistance
                    && Math.Abs(point.Y - start.Y) < SystemParameters.MinimumVerticalDragDistance)
                    return;
                IsDraggingSelectionRect = true;
                restingVisibility = Visibility;
                Visibility = Visibility.Visible;
                dragSelectionBorder.Visibility = Visibility.Visible;
                tickBar.CaptureMouse();
            }
            region = new Rect(
                FillWidth ? 0 : Math.Min(start.X, point.X),
                FillHeight ? 0 : Math.Min(start.Y, point.Y),
                Math.Max(1, FillWidth ? tickBar.ActualWidth : Math.Abs(point.X - start.X)),
                Math.Max(1, FillHeight ? tickBar.ActualHeight : Math.Abs(point.Y - start.Y)));
            SetLeft(dragSelectionBorder, region.X);
            SetTop(dragSelectionBorder, region.Y);
            dragSelectionBorder.Width = region.Width;
            dragSelectionBorder.Height = region.Height;
            dragSelectionBorder.InvalidateVisual();
        }

        public new void MouseUp(MouseButtonEventArgs e)
        {
            downPoint = null;
            if (IsDraggingSelectionRect)
            {
                IsDraggingSelectionRect = false;
                dragSelectionBorder.Visibility = Visibility.Collapsed;
                Visibility = restingVisibility;
                tickBar.ReleaseMouseCapture();
                if (RegionDefined != null)
                    RegionDefined(new DefinitionEventArgs(region.X, region.Y, region.Width, region.Height, tickBar.ActualWidth, tickBar.ActualHeight,
                        dragSelectionBorder.SymbolMode == SelectionSymbolMode.Minus));
                return;
            }
            DefectsData data = rollMap.defectsData;
            nqUserWasteZone moved = data != null && MaybeRegionChangeConfirmed != null ? data.Workflow.GetFirstMovedUserWasteZone() : null;
            if (moved == null)
                return;
            int first, last;
            tickBar.MovedZoneLanes(moved, moved.LaneStart, moved.LaneStop, out region, out first, out last);
            if (!moved.IsWebZone && last >= first)
            {
                moved.LaneStart = first;
                moved.LaneStop = last;
            }
            moved.ConfirmMove();
            tickBar.InvalidateVisualEmergency();
            MaybeRegionChangeConfirmed(new DefinitionEventArgs(region.X, region.Y, region.Width, region.Height, tickBar.ActualWidth, tickBar.ActualHeight, false));
        }
    }
}

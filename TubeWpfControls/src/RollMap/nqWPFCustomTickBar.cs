/*
 * Draws a roll map's data over a scrollable, zoomable range of roll positions and turns hovers and
 * clicks on it into focus and selection events. Each redraw starts from a RenderView, a copy of
 * every view parameter taken on the UI thread, and the data layer is cached together with the view
 * it was built for. The worker loop builds a layer for the latest queued view, while OnRender
 * builds one itself whenever the cached layer does not match the current view. A generation
 * counter, raised on every emergency reset, drops worker layers whose build began before that
 * reset. Scale, markers, cursor, hover and selection are drawn over the layer on every render.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using TubeSystem.Objects;

namespace TubeWpfControls.RollMap
{
    /// <summary>
    /// The roll-map renderer in the middle of nqWPFRollMapControl. It draws the lanes, tracks, waste and
    /// inspection-off ranges, user zones, defects and events of the parent's DefectsData over the visible
    /// range (VirtualX on, VirtualWidth pixels at currentDefectSize pixels per position, mirrored unless
    /// the roll runs LeftRight), and over them the scale, markers, current position and the selection.
    /// The data layer is built by its background worker while it runs (InvalidateVisual) and at once on
    /// the UI thread when the view changed or nothing else can (InvalidateVisualEmergency). Clicks select
    /// defects, events, user zones and lanes; the selection canvases of the parent draw on top of it.
    /// </summary>
    public class nqWPFCustomTickBar : Panel, IHasSyncBackgroundWorker
    {
        /// <summary>
        /// Everything the data layer depends on, read on the UI thread; equal views draw the same.
        /// </summary>
        private sealed class RenderView
        {
            /// <summary>
            /// Compared by reference in SameAs, so a new DefectsData instance forces a rebuild,
            /// while changes inside the same instance need a generation change to be drawn.
            /// </summary>
            public DefectsData Data;
            /// <summary>
            /// Position is read only by OnRender for the cursor and the markers. Maximum caps the
            /// waste, lane-off and inspection-off ranges in the data layer.
            /// </summary>
            public double VirtualX, DefectSize, Width, Height, LaneHeight, TrackHeight, AcceptedHalf, Position, Maximum;
            /// <summary>
            /// Row centres are kept in lane and track index order, not in screen order. With DownUp
            /// the first lane has the largest y.
            /// </summary>
            public double[] LaneYs, TrackYs;
            public bool Mirrored;
            /// <summary>
            /// The value of the tick bar's generation counter at capture time. The worker publishes
            /// its layer only while this still equals the counter.
            /// </summary>
            public int Generation;

            /// <summary>
            /// Example: VirtualX 100, Width 300 and DefectSize 1.5 give 100 + 200 = 300.
            /// </summary>
            public double VirtualXMax { get { return VirtualX + Width / DefectSize; } }
            /// <summary>
            /// Example with VirtualX 100, Width 300 and DefectSize 1.5: position 100 maps to x 0,
            /// or to x 300 when mirrored; position 300 maps to x 300, or to x 0 when mirrored.
            /// </summary>
            public double X(double position) { return Mirrored ? Width - (position - VirtualX) * DefectSize : (position - VirtualX) * DefectSize; }
            /// <summary>
            /// The inverse of X. With the same numbers, x 150 gives position 200 in both
            /// directions, and mirrored x 0 gives 300.
            /// </summary>
            public double PositionAt(double x) { return Mirrored ? VirtualX + (Width - x) / DefectSize : VirtualX + x / DefectSize; }
            /// <summary>
            /// Takes the smaller of the first and last lane centres because LaneArrangement may put
            /// either lane on top. Half a lane height reaches the edge of the row. Both bounds are
            /// 0 when there are no lanes.
            /// </summary>
            public double LanesTop { get { return LaneYs.Length == 0 ? 0 : Math.Min(LaneYs[0], LaneYs[LaneYs.Length - 1]) - LaneHeight / 2; } }
            public double LanesBottom { get { return LaneYs.Length == 0 ? 0 : Math.Max(LaneYs[0], LaneYs[LaneYs.Length - 1]) + LaneHeight / 2; } }

            /// <summary>
            /// The lane and track arrays are compared by value because every capture creates new
            /// arrays. Doubles are compared exactly, so any change of scroll, zoom or size counts
            /// as a different view and causes a rebuild.
            /// </summary>
            public bool SameAs(RenderView o)
            {
                return o != null && o.Data == Data && o.VirtualX == VirtualX && o.DefectSize == DefectSize && o.Width == Width && o.Height == Height
                    && o.LaneHeight == LaneHeight && o.TrackHeight == TrackHeight && o.AcceptedHalf == AcceptedHalf && o.Mirrored == Mirrored
                    && o.Generation == Generation && o.LaneYs.SequenceEqual(LaneYs) && o.TrackYs.SequenceEqual(TrackYs);
            }
        }

        /// <summary>
        /// Pairs a built data layer with the view it was built for, so a layer is reused only for
        /// an equal view. A new instance is always created rather than changed, so the worker and
        /// the UI thread swap it with a single reference write.
        /// </summary>
        private sealed class Content
        {
            /// <summary>
            /// The view the drawing was built for. OnRender checks it with SameAs before drawing
            /// the cached layer.
            /// </summary>
            public RenderView View;
            public Drawing Drawing;
        }

        /// <summary>
        /// All three fields refer to the same object and are set by casts in
        /// SetParentAsControlState. When that object lacks the interface or the type, the matching
        /// field is null; CaptureView then returns null, so nothing but the background is drawn and
        /// no hit is found.
        /// </summary>
        private nqWPFRollMapControl parent;
        private IWpfRollMapControlConfiguraion config;
        private IWpfRollMapControlState state;

        /// <summary>
        /// There are two pen sets so that the UI thread and the worker never share one. instruments
        /// is rebuilt at once on the UI thread. backgroundInstruments is only flagged and is
        /// brought up to date by the worker under WorkLock.
        /// </summary>
        private readonly nqWpfDrawingInstruments instruments = new nqWpfDrawingInstruments();
        private readonly nqWpfBackgroundDrawingInstruments backgroundInstruments = new nqWpfBackgroundDrawingInstruments();
        private readonly SyncBackgroundWorker worker = new SyncBackgroundWorker();
        /// <summary>
        /// An AutoResetEvent, so several requests made before the worker wakes collapse into one
        /// pass, which reads whatever requestedView holds last.
        /// </summary>
        private readonly System.Threading.AutoResetEvent renderRequest = new System.Threading.AutoResetEvent(false);
        private volatile RenderView requestedView;
        /// <summary>
        /// Written by the worker and by the UI thread, and read by OnRender. Null means the layer
        /// must be built anew on the next render.
        /// </summary>
        private volatile Content content;
        /// <summary>
        /// Raised by InvalidateVisualEmergency. The worker compares it after building, so a layer
        /// begun before an emergency reset is thrown away.
        /// </summary>
        private volatile int generation;

        private double mCurrentDefectSize = 1.5;
        private double mVirtualX;
        private double mVirtualWidth;
        /// <summary>
        /// In this class it only adds the dashed gray frame in OnRender and drives the
        /// FreezeChanged event.
        /// </summary>
        private bool isFrozen;

        private SelectedDefectEntry selectedDefect;
        private int selectedLane = -1;
        /// <summary>
        /// -1 means no selection position, and both selection visuals are drawn only when it is 0
        /// or more. Defect and event clicks share it, so selecting an event moves the defect
        /// selection's position too.
        /// </summary>
        private double selectedPosition = -1;
        private bool defectVisualShown;
        private bool eventVisualShown;
        /// <summary>
        /// Both are -1 unless hoverEntry is set. At most one of them is 0 or more, because HitEntry
        /// looks for a track only when no lane holds the point.
        /// </summary>
        private int hoverLane = -1, hoverTrack = -1;
        private LaneError hoverEntry;
        /// <summary>
        /// The press point. On release it is compared against the system drag distances to tell a
        /// click from a drag, and GrabEdge uses it to find the grabbed zone edge.
        /// </summary>
        private Point mouseDownPoint;

        public event DefectFocusEventHandler DefectFocused;
        public event EventFocusEventHandler EventFocused;
        public event DefectSelectionEventHandler DefectClicked;
        public event EventSelectionEventHandler EventClicked;
        public event UserWasteZoneSelectionEventHandler UserWasteZoneClicked;
        public event UserIgnoreZoneSelectionEventHandler UserIgnoreZoneClicked;
        public event LaneSelectionEventHandler LaneClicked;
        public event FreezeEventHandler FreezeChanged;

        /// <summary>
        /// ClipToBounds keeps strokes that are clamped one position past the view edges, along with
        /// the off-screen cursor, from drawing outside the panel. The worker runs only while the
        /// control is loaded: Loaded starts it and Unloaded cancels it.
        /// </summary>
        public nqWPFCustomTickBar()
        {
            ClipToBounds = true;
            worker.DoWork += Worker_DoWork;
            Loaded += (s, e) => StartWorker();
            Unloaded += (s, e) => StopWorker();
        }

        #region view parameters
        /// <summary>
        /// Pixels per roll position; 1.5 is the 100 % view.
        /// </summary>
        public double currentDefectSize
        {
            get { return mCurrentDefectSize; }
            set
            {
                // Values that are zero or negative, infinite or unchanged are ignored, and NaN
                // fails value > 0 too. The divisions by the size elsewhere therefore never divide
                // by zero.
                if (value > 0 && !double.IsInfinity(value) && value != mCurrentDefectSize)
                {
                    mCurrentDefectSize = value;
                    // Defect pens are built for the size, so they are rebuilt with it, and that
                    // call also drops the cached layer.
                    DefectPensChanged();
                }
            }
        }

        /// <summary>
        /// The lowest visible position (at the left edge, or at the right one when mirrored).
        /// </summary>
        public double VirtualX
        {
            get { return mVirtualX; }
            // Calls the base InvalidateVisual: OnRender finds that the cached layer no longer
            // matches the moved view and rebuilds it on the UI thread.
            set { if (value != mVirtualX) { mVirtualX = value; base.InvalidateVisual(); } }
        }

        /// <summary>
        /// The width in pixels the visible range is drawn over.
        /// </summary>
        public double VirtualWidth
        {
            get { return mVirtualWidth; }
            // Same path as VirtualX: the changed width makes the cached view unequal, so the next
            // render rebuilds the layer.
            set { if (value != mVirtualWidth) { mVirtualWidth = value; base.InvalidateVisual(); } }
        }

        /// <summary>
        /// The highest visible position.
        /// </summary>
        public double VirtualXMax { get { return mVirtualX + mVirtualWidth / mCurrentDefectSize; } }

        public bool IsDefectSelected { get { return selectedDefect != null && defectVisualShown; } }

        /// <summary>
        /// These write-only setters change state without requesting a redraw, so the change shows
        /// on the next render.
        /// </summary>
        public int SelectedLaneNumber { set { selectedLane = value; } }

        public double SelectedDefectPosition { set { selectedPosition = value; } }

        /// <summary>
        /// The roll is mirrored when there is no configuration and for every RollDirection other
        /// than LeftRight.
        /// </summary>
        private bool Mirrored { get { return config == null || config.RollDirection != RollDirection.LeftRight; } }

        public void SetParentAsControlState(IWpfRollMapControlState aParentAsControlState)
        {
            // A repeated call with the same object does nothing, so handlers are never attached
            // twice.
            if (ReferenceEquals(state, aParentAsControlState))
                return;
            // Detaches from the old configuration before switching, so its events no longer reach
            // this control. The UI pens and brushes are then rebuilt from the new one, and each
            // rebuild drops the cached layer.
            Subscribe(false);
            state = aParentAsControlState;
            config = aParentAsControlState as IWpfRollMapControlConfiguraion;
            parent = aParentAsControlState as nqWPFRollMapControl;
            Subscribe(true);
            DefectPensChanged();
            LanePensChanged();
            ZoneBrushesChanged();
        }

        /// <summary>
        /// Multiplies the pixels per position, at most up to MaxDefectVisualWidth.
        /// </summary>
        public void SetZoom(double zoomFactor)
        {
            // Example: size 1.5 and factor 2 give 3.0; with MaxDefectVisualWidth 2.5 the size is
            // capped to 2.5. A factor of zero or below gives a size the setter rejects, so the
            // zoom stays unchanged.
            double size = mCurrentDefectSize * zoomFactor;
            if (config != null && size > config.MaxDefectVisualWidth)
                size = config.MaxDefectVisualWidth;
            currentDefectSize = size;
            // Redraws even when the setter ignored the value.
            base.InvalidateVisual();
        }

        public void SetDefectSize(double defectSize)
        {
            currentDefectSize = defectSize;
            base.InvalidateVisual();
        }

        /// <summary>
        /// Raises FreezeChanged when the state changes; draw redraws at once.
        /// </summary>
        public void Freeze(bool freeze, bool draw)
        {
            // changed is taken before isFrozen is overwritten. FreezeChanged fires only on a real
            // change, but a redraw happens either way.
            bool changed = freeze != isFrozen;
            isFrozen = freeze;
            if (draw)
                InvalidateVisualEmergency();
            else
                base.InvalidateVisual();
            if (changed && FreezeChanged != null)
                FreezeChanged(freeze);
        }
        #endregion

        #region geometry
        /// <summary>
        /// The centre of a lane (index from 0) in the rows of the roll map, which LaneArrangement orders.
        /// </summary>
        internal static double LaneY(IWpfRollMapControlConfiguraion c, int lane)
        {
            // Example: with 8 active lanes and DownUp, lane 0 goes to row 7 and lane 7 to row 0.
            // Rows are spaced LaneHeight + LaneSpace apart, starting at lanesStart.
            int row = c.LaneArrangement == LaneArrangement.DownUp ? c.ActiveLanes - 1 - lane : lane;
            return c.lanesStart + row * (c.LaneHeight + c.LaneSpace);
        }

        internal static double TrackY(IWpfRollMapControlConfiguraion c, int track)
        {
            // Tracks keep index order whatever LaneArrangement is.
            return c.tracksStart + track * (c.TrackHeight + c.TrackSpace);
        }

        internal static int Lanes(IWpfRollMapControlConfiguraion c)
        {
            // Clamped to 0..32: a negative count draws no lanes, and a larger count is cut to 32.
            return Math.Max(0, Math.Min(c.ActiveLanes, 32));
        }

        /// <summary>
        /// The lane whose row holds y, or -1.
        /// </summary>
        internal static int LaneAt(IWpfRollMapControlConfiguraion c, double y)
        {
            // A row reaches half a pitch above and below its lane centre, so the gaps between
            // lanes are split between neighbours. Example: pitch 20 with centres 10 and 30: y 20
            // hits lane 0, which is tested first, and y 21 hits lane 1.
            for (int lane = 0; lane < Lanes(c); lane++)
                if (Math.Abs(y - LaneY(c, lane)) <= (c.LaneHeight + c.LaneSpace) / 2)
                    return lane;
            return -1;
        }

        internal static int TrackAt(IWpfRollMapControlConfiguraion c, double y)
        {
            // At most four tracks are tested, the same four that CaptureView keeps.
            for (int track = 0; track < Math.Min(c.ExtraTracks, 4); track++)
                if (Math.Abs(y - TrackY(c, track)) <= (c.TrackHeight + c.TrackSpace) / 2)
                    return track;
            return -1;
        }

        /// <summary>
        /// A click on a lane selects it, or unselects it when it is the selected one; the other
        /// value is the lane selected before (-1 for none).
        /// </summary>
        internal static void LaneClickPair(DefectsData data, int lane, out int selected, out int unselected)
        {
            int current = -1;
            // The selected lane is the first one whose user state has the selected flag. Without
            // data, no lane is selected.
            if (data != null)
                current = Array.FindIndex(data.Workflow.UserLaneState, s => s.HasFlag(nqLaneState.lsUserSelected));
            // Example: with lane 3 selected, a click on 3 gives (-1, 3) and a click on 5 gives (5,
            // 3). With nothing selected, a click on 5 gives (5, -1).
            selected = current == lane ? -1 : lane;
            unselected = current == lane ? lane : current;
        }

        private RenderView CaptureView()
        {
            // Callers read null as nothing to draw and nothing to hit.
            if (config == null || parent == null)
                return null;
            int lanes = Lanes(config);
            int tracks = Math.Max(0, Math.Min(config.ExtraTracks, 4));
            // Width falls back to ActualWidth while VirtualWidth is 0 or less. Each capture gets
            // new lane and track arrays, so a view queued for the worker is never changed by a
            // later capture.
            var view = new RenderView
            {
                Data = parent.defectsData,
                VirtualX = mVirtualX,
                DefectSize = mCurrentDefectSize,
                Width = mVirtualWidth > 0 ? mVirtualWidth : ActualWidth,
                Height = ActualHeight,
                LaneHeight = config.LaneHeight,
                TrackHeight = config.TrackHeight,
                AcceptedHalf = config.AcceptedDefectHeightHalf,
                Position = config.Position,
                Maximum = state.Maximum,
                Mirrored = Mirrored,
                LaneYs = new double[lanes],
                TrackYs = new double[tracks],
                Generation = generation,
            };
            for (int lane = 0; lane < lanes; lane++)
                view.LaneYs[lane] = LaneY(config, lane);
            for (int track = 0; track < tracks; track++)
                view.TrackYs[track] = TrackY(config, track);
            return view;
        }

        /// <summary>
        /// The mouse position on the tick bar, kept inside it.
        /// </summary>
        public Point GetSelectionPoint(MouseEventArgs e)
        {
            // Clamped to 0..ActualWidth and 0..ActualHeight, so a drag that leaves the control
            // still yields a point on the tick bar.
            Point p = e.GetPosition(this);
            return new Point(Math.Max(0, Math.Min(ActualWidth, p.X)), Math.Max(0, Math.Min(ActualHeight, p.Y)));
        }

        /// <summary>
        /// Pixels per position, negative when the roll is drawn mirrored, so a pixel delta divided by it
        /// is the position delta.
        /// </summary>
        public double GetLogicalToPhysical()
        {
            // Example: size 1.5, mirrored: a drag of +30 pixels divided by -1.5 is -20 positions.
            return Mirrored ? -mCurrentDefectSize : mCurrentDefectSize;
        }

        /// <summary>
        /// The lanes whose centre lies between top and bottom; last &lt; first when there is none.
        /// </summary>
        public void SelectLaneRange(double top, double bottom, out int first, out int last)
        {
            // first starts at int.MaxValue and last at -1, so Min and Max find the outer lane
            // indices whatever the lane order on screen. Lanes are tested by their centre, so a
            // range that covers only part of a row does not include it.
            first = int.MaxValue;
            last = -1;
            for (int lane = 0; config != null && lane < Lanes(config); lane++)
            {
                double y = LaneY(config, lane);
                if (y >= top && y <= bottom)
                {
                    first = Math.Min(first, lane);
                    last = Math.Max(last, lane);
                }
            }
            if (last < 0)
                first = 0;
        }

        /// <summary>
        /// The scroller value that centres the position in the view.
        /// </summary>
        private double CenteredScrollerValue(double position)
        {
            // Half of the visible positions are placed before the given one. Example: VirtualWidth
            // 300 and size 1.5 show 200 positions, so position 500 gives a start of 400. When
            // mirrored, the scroller counts down from hsMaximum, so that value is flipped.
            double start = position - mVirtualWidth / mCurrentDefectSize / 2;
            return Mirrored ? state.hsMaximum - start : start;
        }

        /// <summary>
        /// The scroller value that centres the selected defect.
        /// </summary>
        public double GetSelectedScaleOffset()
        {
            // Uses the last selected position, which an event click also sets.
            return CenteredScrollerValue(selectedPosition);
        }

        /// <summary>
        /// True when the position is visible; otherwise scrollerStart centres it.
        /// </summary>
        public bool WithinBoundaries(double position, out double scrollerStart)
        {
            // scrollerStart is set in every case. Both ends of the visible range count as visible.
            scrollerStart = CenteredScrollerValue(position);
            return position >= mVirtualX && position <= VirtualXMax;
        }

        public FormattedText GetFormattedText(string text)
        {
            // Without a configuration, labels fall back to Courier New at size 10. The DPI scale
            // of this visual is passed, so the text is measured for the monitor it is shown on.
            FontFamily family = config != null ? config.ScaleTextFontFamily : new FontFamily("Courier New");
            var typeface = config != null ? new Typeface(family, config.ScaleTextFontStyle, config.ScaleTextFontWeight, config.ScaleTextFontStretch) : new Typeface(family.Source);
            return new FormattedText(text, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, typeface,
                config != null ? config.ScaleTextFontSize : 10, Brushes.Black, VisualTreeHelper.GetDpi(this).PixelsPerDip);
        }
        #endregion

        #region instruments
        private void Subscribe(bool subscribe)
        {
            // With no configuration there is nothing to attach to or detach from.
            if (config == null)
                return;
            if (subscribe)
            {
                // Defect pens depend on the defect size, while lane pens and zone brushes do not.
                // Each group has its own handler, which rebuilds only that group.
                config.DefectBrushChanged += DefectPensChanged;
                config.AcceptedDefectBrushChanged += DefectPensChanged;
                config.LaneWasteBrushChanged += LanePensChanged;
                config.LaneOffBrushChanged += LanePensChanged;
                config.LaneBrushChanged += LanePensChanged;
                config.LaneDisabledBrushChanged += LanePensChanged;
                config.LaneSelectedBrushChanged += LanePensChanged;
                config.LaneDisabledSelectedBrushChanged += LanePensChanged;
                config.TrackBrushChanged += LanePensChanged;
                config.InspectionOffColorChanged += ZoneBrushesChanged;
                config.UserWasteColorChanged += ZoneBrushesChanged;
                config.UserWasteSelectedColorChanged += ZoneBrushesChanged;
                config.PropertyChanged += Configuration_PropertyChanged;
                // OnRender reads the font, hover and selection brushes directly from the
                // configuration, so a plain redraw is enough and the cached data layer is kept.
                config.FontChanged += base.InvalidateVisual;
                config.HoverBrushChanged += base.InvalidateVisual;
                config.SelectedDefectBrushChanged += base.InvalidateVisual;
                config.SelectedDefectPenChanged += base.InvalidateVisual;
                config.SelectedEventBrushChanged += base.InvalidateVisual;
            }
            else
            {
                config.DefectBrushChanged -= DefectPensChanged;
                config.AcceptedDefectBrushChanged -= DefectPensChanged;
                config.LaneWasteBrushChanged -= LanePensChanged;
                config.LaneOffBrushChanged -= LanePensChanged;
                config.LaneBrushChanged -= LanePensChanged;
                config.LaneDisabledBrushChanged -= LanePensChanged;
                config.LaneSelectedBrushChanged -= LanePensChanged;
                config.LaneDisabledSelectedBrushChanged -= LanePensChanged;
                config.TrackBrushChanged -= LanePensChanged;
                config.InspectionOffColorChanged -= ZoneBrushesChanged;
                config.UserWasteColorChanged -= ZoneBrushesChanged;
                config.UserWasteSelectedColorChanged -= ZoneBrushesChanged;
                config.PropertyChanged -= Configuration_PropertyChanged;
                config.FontChanged -= base.InvalidateVisual;
                config.HoverBrushChanged -= base.InvalidateVisual;
                config.SelectedDefectBrushChanged -= base.InvalidateVisual;
                config.SelectedDefectPenChanged -= base.InvalidateVisual;
                config.SelectedEventBrushChanged -= base.InvalidateVisual;
            }
        }

        /// <summary>
        /// Any property change drops the cached layer and rebuilds it on the UI thread, because
        /// lane and track positions and heights come from the configuration.
        /// </summary>
        private void Configuration_PropertyChanged(bool changesSize)
        {
            InvalidateVisualEmergency();
        }

        // The UI set is made anew at once; the background set is flagged and made by the worker
        // before its next pass.
        private void DefectPensChanged()
        {
            if (config == null)
                return;
            // Both pens are built for the current pixels per position.
            instruments.defectPen = nqWpfDrawingInstruments._internalCreateFrozenDefectPen(mCurrentDefectSize, config);
            instruments.acceptedDefectPen = nqWpfDrawingInstruments._internalCreateFrozenAcceptedDefectPen(mCurrentDefectSize, config);
            backgroundInstruments._shouldCreateDefectPen = backgroundInstruments._shouldCreateAcceptedDefectPen = true;
            // Dropping the layer matters because a worker pass already running still uses the old
            // pens. The raised generation makes it discard its result.
            InvalidateVisualEmergency();
        }

        private void LanePensChanged()
        {
            if (config == null)
                return;
            instruments.laneWastePen = nqWpfDrawingInstruments._internalCreateFrozenLaneWastePen(config);
            instruments.laneOffPen = nqWpfDrawingInstruments._internalCreateFrozenLaneOffPen(config);
            instruments.lanePen = nqWpfDrawingInstruments._internalCreateFrozenLanePen(config);
            instruments.laneDisabledPen = nqWpfDrawingInstruments._internalCreateFrozenLaneDisabledPen(config);
            instruments.laneSelectedPen = nqWpfDrawingInstruments._internalCreateFrozenLaneSelectedPen(config);
            instruments.laneDisabledSelectedPen = nqWpfDrawingInstruments._internalCreateFrozenLaneDisabledSelectedPen(config);
            instruments.trackPen = nqWpfDrawingInstruments._internalCreateFrozenTrackPen(config);
            // The seven background lane and track pens are flagged, one for each UI pen rebuilt
            // above.
            backgroundInstruments._shouldCreateLaneWastePen = backgroundInstruments._shouldCreateLaneOffPen = backgroundInstruments._shouldCreateLanePen = true;
            backgroundInstruments._shouldCreateLaneDisabledPen = backgroundInstruments._shouldCreateLaneSelectedPen = true;
            backgroundInstruments._shouldCreateLaneDisabledSelectedPen = backgroundInstruments._shouldCreateTrackPen = true;
            InvalidateVisualEmergency();
        }

        private void ZoneBrushesChanged()
        {
            if (config == null)
                return;
            instruments.inspectionOffBrush = nqWpfDrawingInstruments._internalCreateFrozenInspectionOffBrush(config);
            instruments.userWasteZoneBrush = nqWpfDrawingInstruments._internalCreateFrozenUserWasteBrush(config);
            instruments.userWasteZoneSelectedBrush = nqWpfDrawingInstruments._internalCreateFrozenUserWasteSelectedBrush(config);
            // Inspection-off and user waste brushes are renewed in the UI set and flagged in the
            // background set.
            backgroundInstruments._shouldCreateInspectionOffBrush = backgroundInstruments._shouldCreateUserWasteBrush = true;
            backgroundInstruments._shouldCreateUserWasteSelectedBrush = true;
            InvalidateVisualEmergency();
        }
        #endregion

        #region worker
        /// <summary>
        /// Exposes the worker itself, so callers can use Completed, IsWorking and SetClosePendig
        /// directly.
        /// </summary>
        public SyncBackgroundWorker backgroundWorker { get { return worker; } }

        public void StartWorker()
        {
            // Does nothing when the loop is already running.
            worker.Start();
        }

        public void StopWorker()
        {
            // Also releases a paused loop, so it can see the cancellation and end.
            worker.CancelAsync();
        }

        public void PauseWorker()
        {
            // Returns only after any pass in progress has ended, since Pause waits for WorkLock.
            // While paused, IsWorking is false, so redraw requests are served on the UI thread.
            worker.Pause();
        }

        public void ResumeWorker()
        {
            worker.Resume();
            // InvalidateVisual reads WPF state in CaptureView, so it must run on the UI thread;
            // from any other thread it is posted to the dispatcher. It queues a pass so the layer
            // catches up after the pause.
            if (Dispatcher.CheckAccess())
                InvalidateVisual();
            else
                Dispatcher.BeginInvoke(new Action(InvalidateVisual));
        }

        /// <summary>
        /// Redraws the data in the background while the worker runs, else at once.
        /// </summary>
        public new void InvalidateVisual()
        {
            // A paused, cancelled or stopped loop would leave the request unserved, so the UI
            // thread redraws at once instead.
            if (!worker.IsWorking)
            {
                InvalidateVisualEmergency();
                return;
            }
            // The view is stored before the event is set, so the woken worker reads it. No repaint
            // is requested here; the worker posts one once its layer is published, and until then
            // the old layer stays on screen.
            requestedView = CaptureView();
            renderRequest.Set();
        }

        /// <summary>
        /// Drops the drawn data and redraws it on the UI thread now.
        /// </summary>
        public void InvalidateVisualEmergency()
        {
            // Raising the generation and clearing content together make OnRender rebuild from
            // scratch. A worker pass already running finds its view generation out of date and
            // drops its result.
            generation++;
            content = null;
            base.InvalidateVisual();
        }

        private void Worker_DoWork(object sender, DoWorkEventArgs e)
        {
            while (!worker.CancellationPending)
            {
                // The 100 ms waits let the loop recheck cancellation even when no request or
                // resume arrives. While paused, the short-circuit leaves renderRequest set, so a
                // request made before the pause is served after resume.
                if (!worker.WaitWhilePaused(100) || !renderRequest.WaitOne(100))
                    continue;
                // The whole pass runs under WorkLock, so Pause waits for it to finish. The
                // background pens are brought up to date inside the lock, before the build that
                // uses them.
                lock (worker.WorkLock)
                {
                    RenderView view = requestedView;
                    // IsWorking is checked again because a pause or cancellation may arrive
                    // between the wait and the lock. continue leaves the lock and waits for the
                    // next request.
                    if (view == null || !worker.IsWorking || config == null)
                        continue;
                    backgroundInstruments.CreateRequiredInstruments(view.DefectSize, config);
                    Drawing drawing = BuildContent(view, backgroundInstruments);
                    // A view captured before the latest InvalidateVisualEmergency is dropped, and
                    // OnRender builds a layer for the newer state itself.
                    if (view.Generation != generation)
                        continue;
                    content = new Content { View = view, Drawing = drawing };
                }
                // Posting the base InvalidateVisual makes WPF call OnRender on the UI thread. It
                // draws the published layer when its view equals the current one, and otherwise
                // builds a new one.
                Dispatcher.BeginInvoke(new Action(() => base.InvalidateVisual()));
            }
        }
        #endregion

        #region drawing
        /// <summary>
        /// A copy of a list that other threads fill; a copy taken while the list grows counts as empty
        /// and is taken again on the next draw.
        /// </summary>
        private static T[] Snapshot<T>(List<T> list, object listLock = null)
        {
            // A null list reads as empty, so a missing per-lane list draws nothing and hits
            // nothing.
            if (list == null)
                return new T[0];
            try
            {
                if (listLock == null)
                    return list.ToArray();
                lock (listLock)
                    return list.ToArray();
            }
            catch (ArgumentException)
            {
                return new T[0];
            }
        }

        /// <summary>
        /// The index of the first entry at or after the position in a list sorted by position.
        /// </summary>
        private static int FirstAtOrAfter(LaneError[] entries, double position)
        {
            // A binary search. Null entries count as lying before the position and push the search
            // right. Example: positions 10, 20, 30: position 15 gives index 1 (the 20), and
            // position 40 gives 3, the length, so the caller's loop runs zero times.
            int lo = 0, hi = entries.Length;
            while (lo < hi)
            {
                int mid = (lo + hi) / 2;
                if (entries[mid] == null || entries[mid].DefectPosition < position) lo = mid + 1; else hi = mid;
            }
            return lo;
        }

        private static Rect RangeRect(RenderView v, double start, double stop, double top, double bottom)
        {
            // Clamping to one position beyond each view edge keeps a range that reaches far
            // outside still covering the edge pixels. Example: VirtualX 100, VirtualXMax 300 and
            // range 0..1000 become 99..301; range 10..50 becomes 99..50 and is empty.
            start = Math.Max(start, v.VirtualX - 1);
            stop = Math.Min(stop, v.VirtualXMax + 1);
            if (stop < start || bottom < top)
                return Rect.Empty;
            // The two ends swap on screen when mirrored, so the rectangle uses the smaller x and
            // the absolute width.
            double x1 = v.X(start), x2 = v.X(stop);
            return new Rect(Math.Min(x1, x2), top, Math.Abs(x2 - x1), bottom - top);
        }

        /// <summary>
        /// A horizontal stroke along a position range (both ends included) at a row.
        /// </summary>
        private static void DrawRange(DrawingContext dc, Pen pen, RenderView v, double start, double stop, double y)
        {
            // Stop is capped at Maximum, and one is added so the last position's full cell is
            // covered. Example: 10..20 spans 11 positions, 16.5 pixels at size 1.5. A rectangle of
            // zero height is not Empty, so the line is drawn.
            Rect r = RangeRect(v, start, Math.Min(stop, v.Maximum) + 1, y, y);
            if (!r.IsEmpty && pen != null)
                dc.DrawLine(pen, new Point(r.Left, y), new Point(r.Right, y));
        }

        /// <summary>
        /// The rectangle of a user zone: over all lanes for a web zone, else over its lanes, with the
        /// edges moved by a drag that is not yet confirmed.
        /// </summary>
        private static Rect ZoneRect(RenderView v, nqUserZone zone, int laneStart, int laneStop)
        {
            double top = v.LanesTop, bottom = v.LanesBottom;
            // Web zones keep the height of the whole lane block. Otherwise lane indices are
            // clamped to existing rows, and taking the smaller and larger centre handles either
            // LaneArrangement.
            if (!zone.IsWebZone && v.LaneYs.Length > 0)
            {
                double y1 = v.LaneYs[Math.Max(0, Math.Min(v.LaneYs.Length - 1, laneStart))];
                double y2 = v.LaneYs[Math.Max(0, Math.Min(v.LaneYs.Length - 1, laneStop))];
                top = Math.Min(y1, y2) - v.LaneHeight / 2 + zone.TopDrawingY;
                bottom = Math.Max(y1, y2) + v.LaneHeight / 2 + zone.BottomDrawingY;
            }
            // Stop + 1 makes the zone cover its last position. Unlike DrawRange, it is not capped
            // at Maximum.
            return RangeRect(v, zone.Start, zone.Stop + 1, top, bottom);
        }

        private static void FillRect(DrawingContext dc, Brush brush, Rect rect)
        {
            if (!rect.IsEmpty)
                dc.DrawRectangle(brush, null, rect);
        }

        private static void DrawEntries(DrawingContext dc, Pen pen, RenderView v, LaneError[] entries, double y, double halfHeight)
        {
            if (pen == null)
                return;
            // A margin, in positions, of the pen width plus one, so entries just outside the view
            // whose strokes reach into it are still drawn. Example: pen 3 at size 1.5 gives a
            // margin of 3 positions.
            double margin = pen.Thickness / v.DefectSize + 1;
            for (int i = FirstAtOrAfter(entries, v.VirtualX - margin); i < entries.Length; i++)
            {
                LaneError entry = entries[i];
                if (entry == null)
                    continue;
                // The entries are sorted by position, which FirstAtOrAfter relies on too, so the
                // first entry past the view ends the loop.
                if (entry.DefectPosition > v.VirtualXMax + margin)
                    break;
                // The + 0.5 puts the stroke in the middle of the position's cell.
                double x = v.X(entry.DefectPosition + 0.5);
                dc.DrawLine(pen, new Point(x, y - halfHeight), new Point(x, y + halfHeight));
            }
        }

        /// <summary>
        /// The data layer: lanes and tracks by their state, inspection-off and waste ranges, user zones,
        /// defects (accepted ones lower) and track events.
        /// </summary>
        private static Drawing BuildContent(RenderView v, nqWpfDrawingInstruments ins)
        {
            // The method is static and reads only the view and the given pens, so the worker can
            // run it while the UI thread changes the control's fields.
            var group = new DrawingGroup();
            using (DrawingContext dc = group.Open())
            {
                DefectsData data = v.Data;
                for (int lane = 0; lane < v.LaneYs.Length; lane++)
                {
                    // UserLaneState is indexed by lane. Without data, every lane is drawn as
                    // normal.
                    nqLaneState laneState = data != null ? data.Workflow.UserLaneState[lane] : nqLaneState.lsNormal;
                    bool disabled = laneState.HasFlag(nqLaneState.lsUserDisabled), selected = laneState.HasFlag(nqLaneState.lsUserSelected);
                    // The disabled flag chooses the pen family and the selected flag chooses
                    // within it, giving one pen for each of the four flag combinations.
                    Pen pen = disabled ? (selected ? ins.laneDisabledSelectedPen : ins.laneDisabledPen) : (selected ? ins.laneSelectedPen : ins.lanePen);
                    if (pen != null)
                        dc.DrawLine(pen, new Point(0, v.LaneYs[lane]), new Point(v.Width, v.LaneYs[lane]));
                }
                foreach (double y in v.TrackYs)
                    if (ins.trackPen != null)
                        dc.DrawLine(ins.trackPen, new Point(0, y), new Point(v.Width, y));
                if (data != null)
                {
                    // Inspection-off fills cover the union of the lane block and the span from the
                    // first track to the last.
                    double top = Math.Min(v.LanesTop, v.TrackYs.Length > 0 ? v.TrackYs[0] - v.TrackHeight / 2 : v.LanesTop);
                    double bottom = Math.Max(v.LanesBottom, v.TrackYs.Length > 0 ? v.TrackYs[v.TrackYs.Length - 1] + v.TrackHeight / 2 : v.LanesBottom);
                    // On is capped at Maximum, so a range never reaches past the current maximum.
                    foreach (nqOffOn offOn in Snapshot(data.Bookmarks.InspectionOffOnCollection, data.Bookmarks.offOnBookmarksLock))
                        FillRect(dc, ins.inspectionOffBrush, RangeRect(v, offOn.Off, Math.Min(offOn.On, v.Maximum) + 1, top, bottom));
                    // Web waste is copied once and stroked on every lane after that lane's off
                    // ranges. Later strokes lie over earlier ones, so waste covers lane-off.
                    nqWasteStartStop[] webWaste = Snapshot(data.WebWaste, data.WasteOffOnBookmarksLock);
                    for (int lane = 0; lane < v.LaneYs.Length; lane++)
                    {
                        double y = v.LaneYs[lane];
                        foreach (nqLaneDisabledStartStop off in Snapshot(data.LaneOffOn[lane], data.LaneDisabledOffOnBookmarksLock))
                            DrawRange(dc, ins.laneOffPen, v, off.Start, off.Stop, y);
                        foreach (nqWasteStartStop waste in webWaste)
                            DrawRange(dc, ins.laneWastePen, v, waste.Start, waste.Stop, y);
                        foreach (nqWasteStartStop waste in Snapshot(data.LaneWaste[lane], data.WasteOffOnBookmarksLock))
                            DrawRange(dc, ins.laneWastePen, v, waste.Start, waste.Stop, y);
                    }
                    // Zones fill over the lane strokes, and ignore zones come last, so they lie
                    // over waste zones where both overlap.
                    foreach (nqUserWasteZone zone in Snapshot(data.Workflow.UserWasteZoneCollection, data.Workflow.userWasteLock))
                        FillRect(dc, zone.IsSelected ? ins.userWasteZoneSelectedBrush : ins.userWasteZoneBrush, ZoneRect(v, zone, zone.LaneStart, zone.LaneStop));
                    foreach (nqUserIgnoreZone zone in Snapshot(data.Workflow.UserIgnoreZoneCollection, data.Workflow.userIgnoreLock))
                        FillRect(dc, zone.IsSelected ? ins.userIgnoreZoneSelectedBrush : ins.userIgnoreZoneBrush, ZoneRect(v, zone, zone.LaneStart, zone.LaneStop));
                    // Accepted defects are drawn after the others and shorter (AcceptedHalf).
                    // These lists are copied without a lock object, so a copy that fails while a
                    // list grows leaves that lane empty until the next build.
                    for (int lane = 0; lane < v.LaneYs.Length; lane++)
                    {
                        DrawEntries(dc, ins.defectPen, v, Snapshot(data.Defects[lane]), v.LaneYs[lane], v.LaneHeight / 2);
                        DrawEntries(dc, ins.acceptedDefectPen, v, Snapshot(data.Workflow.AcceptedDefects[lane]), v.LaneYs[lane], v.AcceptedHalf);
                    }
                    // Track events are stroked with the defect pen over the track's height.
                    for (int track = 0; track < v.TrackYs.Length; track++)
                        DrawEntries(dc, ins.defectPen, v, Snapshot(data.TrackEvents[track]), v.TrackYs[track], v.TrackHeight / 2);
                }
            }
            // Freezing makes the drawing usable on the UI thread even when the worker built it; an
            // unfrozen DrawingGroup is bound to the thread that created it.
            group.Freeze();
            return group;
        }

        /// <summary>
        /// Position labels at least TickTextSpace pixels apart, at 1, 2 or 5 times a power of ten.
        /// </summary>
        private void DrawScale(DrawingContext dc, RenderView v)
        {
            nqWPFTicksPlacement placement = parent.TicksPlacement;
            if (placement == nqWPFTicksPlacement.None)
                return;
            // minimumStep is the fewest positions between labels that still keeps them
            // TickTextSpace pixels apart; a space under 1 counts as 1. Example: space 60 at size
            // 1.5 gives 40; the power of ten is 10, 10 and 20 are too small, so the step is 50.
            double minimumStep = Math.Max(config.TickTextSpace, 1) / v.DefectSize;
            double step = Math.Pow(10, Math.Floor(Math.Log10(minimumStep)));
            step = step >= minimumStep ? step : 2 * step >= minimumStep ? 2 * step : 5 * step >= minimumStep ? 5 * step : 10 * step;
            var tickPen = new Pen(Brushes.Black, 1);
            // Labels start at the first multiple of the step at or after VirtualX and include one
            // that falls exactly on VirtualXMax.
            for (double position = Math.Ceiling(v.VirtualX / step) * step; position <= v.VirtualXMax; position += step)
            {
                FormattedText text = GetFormattedText(position.ToString("0", CultureInfo.CurrentCulture));
                double x = v.X(position);
                // Top draws only the upper row and Bottom only the lower one; any other placement
                // draws both.
                if (placement != nqWPFTicksPlacement.Bottom)
                {
                    dc.DrawText(text, new Point(x - text.Width / 2, 0));
                    dc.DrawLine(tickPen, new Point(x, text.Height), new Point(x, text.Height + 3));
                }
                if (placement != nqWPFTicksPlacement.Top)
                {
                    dc.DrawText(text, new Point(x - text.Width / 2, v.Height - text.Height));
                    dc.DrawLine(tickPen, new Point(x, v.Height - text.Height - 3), new Point(x, v.Height - text.Height));
                }
            }
        }

        protected override void OnRender(DrawingContext dc)
        {
            RenderView view = CaptureView();
            Brush fill = config != null ? config.Fill : null;
            // The background is filled even when there is no view, so no stale pixels remain.
            dc.DrawRectangle(fill ?? SystemColors.WindowBrush, null, new Rect(RenderSize));
            if (view == null || view.Width <= 0)
                return;
            Content current = content;
            // The cached layer is reused only for an equal view. Otherwise the layer is built here
            // on the UI thread with the UI pens and stored, so later renders of the same view
            // reuse it.
            if (current == null || !current.View.SameAs(view))
            {
                current = new Content { View = view, Drawing = BuildContent(view, instruments) };
                content = current;
            }
            dc.DrawDrawing(current.Drawing);

            DrawScale(dc, view);
            // The marker and cursor lines run from the top of the lane block down to the lower of
            // the lane block's bottom and the last track's bottom.
            double top = view.LanesTop, bottom = Math.Max(view.LanesBottom, view.TrackYs.Length > 0 ? view.TrackYs[view.TrackYs.Length - 1] + view.TrackHeight / 2 : 0);
            // Each marker sits Distance positions behind the current position. Example: position
            // 1000 and distance 50 put the line at position 950. Lines outside the width are
            // skipped.
            foreach (nqRollMapMarker marker in parent.Markers.Markers.ToArray())
            {
                double x = view.X(view.Position - marker.Distance);
                if (marker.Pen != null && x >= 0 && x <= view.Width)
                    dc.DrawLine(marker.Pen, new Point(x, top), new Point(x, bottom));
            }
            // The cursor is always drawn; when it is off screen, ClipToBounds hides it.
            double cursor = view.X(view.Position);
            dc.DrawLine(new Pen(Brushes.Black, 1), new Point(cursor, top), new Point(cursor, bottom));

            if (hoverEntry != null)
            {
                // Lane rows are tried first, then track rows. An index that no longer exists in
                // the view leaves y at -1, so no hover is drawn.
                double y = hoverLane >= 0 && hoverLane < view.LaneYs.Length ? view.LaneYs[hoverLane] : hoverTrack >= 0 && hoverTrack < view.TrackYs.Length ? view.TrackYs[hoverTrack] : -1;
                if (y >= 0)
                    dc.DrawRectangle(config.HoverBrush ?? new SolidColorBrush(Color.FromArgb(96, 128, 128, 128)), null,
                        CellRect(view, hoverEntry.DefectPosition, y, view.LaneHeight / 2 + 2));
            }
            // The event selection spans all tracks. Example: tracks at 100 and 130 with height 10
            // give centre 115 and half height (30 + 10) / 2 + 2 = 22.
            if (eventVisualShown && selectedPosition >= 0 && view.TrackYs.Length > 0)
                dc.DrawRectangle(config.SelectedEventBrush ?? new SolidColorBrush(Color.FromArgb(96, 0, 0, 255)), null,
                    CellRect(view, selectedPosition, (view.TrackYs[0] + view.TrackYs[view.TrackYs.Length - 1]) / 2,
                        (view.TrackYs[view.TrackYs.Length - 1] - view.TrackYs[0] + view.TrackHeight) / 2 + 2));
            if (defectVisualShown && selectedPosition >= 0 && selectedLane >= 0 && selectedLane < view.LaneYs.Length)
            {
                // The accepted height is used only when the stored defect is accepted and still at
                // the selected position. Once an event click has moved the position, the full lane
                // height is used.
                bool accepted = selectedDefect != null && selectedDefect.IsAccepted && selectedDefect.DefectPosition == selectedPosition;
                double half = (accepted ? view.AcceptedHalf : view.LaneHeight / 2) + 2;
                // These fallbacks apply when the configuration gives no selected-defect brush or
                // pen.
                Brush brush = config.SelectedDefectBrush ?? nqWPFRollMapControl.CreateLaneSelectedBrushEllipse(Colors.Transparent, Colors.Black, nqWPFRollMapControl.RadiusSize, 2 * half);
                dc.DrawRectangle(brush, config.SelectedDefectPen ?? new Pen(Brushes.Black, 1.5), CellRect(view, selectedPosition, view.LaneYs[selectedLane], half));
            }
            // The frame is inset by one pixel so its 2-pixel stroke stays inside the control.
            if (isFrozen)
                dc.DrawRectangle(null, new Pen(Brushes.Gray, 2) { DashStyle = DashStyles.Dash }, new Rect(1, 1, Math.Max(0, view.Width - 2), Math.Max(0, view.Height - 2)));
        }

        /// <summary>
        /// The cell of a position at a row, at least as wide as the defect pen.
        /// </summary>
        private Rect CellRect(RenderView v, double position, double y, double halfHeight)
        {
            // The width is the larger of one position's pixels and the defect pen thickness, plus
            // 4 pixels. Example: size 1.5 and pen 3 give a width of 7 pixels, centred on the
            // middle of the cell.
            double width = Math.Max(v.DefectSize, instruments.defectPen != null ? instruments.defectPen.Thickness : 1) + 4;
            double x = v.X(position + 0.5);
            return new Rect(x - width / 2, y - halfHeight, width, 2 * halfHeight);
        }

        /// <summary>
        /// Reports a desired size of zero, so the tick bar takes whatever space its layout gives;
        /// children are measured but never enlarge it.
        /// </summary>
        protected override Size MeasureOverride(Size availableSize)
        {
            foreach (UIElement child in InternalChildren)
                child.Measure(availableSize);
            return new Size(0, 0);
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            // Every child is arranged over the whole panel, so children share its coordinates.
            foreach (UIElement child in InternalChildren)
                child.Arrange(new Rect(finalSize));
            return finalSize;
        }
        #endregion

        #region selection and finding
        /// <summary>
        /// Selects the defect, shows it and reports it as clicked.
        /// </summary>
        public void SelectDefect(SelectedDefectEntry selectedEntry)
        {
            // Null is ignored, and the current selection stays.
            if (selectedEntry == null)
                return;
            selectedDefect = selectedEntry;
            selectedLane = selectedEntry.Lane;
            selectedPosition = selectedEntry.DefectPosition;
            defectVisualShown = true;
            // A plain redraw: the cached data layer is kept, and only the selection overlay
            // changes.
            base.InvalidateVisual();
            if (DefectClicked != null)
                DefectClicked(selectedEntry);
        }

        private SelectedDefectEntry SelectFound(SelectedDefectEntry found)
        {
            if (found != null)
                SelectDefect(found);
            return found;
        }

        public SelectedDefectEntry FindAndSelectDefect(double defectPosition)
        {
            DefectsData data = parent != null ? parent.defectsData : null;
            // Passes the clamped lane count along with the position, so the search works over the
            // same lanes the map draws.
            return data == null ? null : SelectFound(data.FindDefect(defectPosition, Lanes(config)));
        }

        public SelectedDefectEntry FindAndSelectNextDefect(double defectPosition, int lane, bool findAccepted)
        {
            DefectsData data = parent != null ? parent.defectsData : null;
            return data == null ? null : SelectFound(data.FindNextDefect(defectPosition, lane, Lanes(config), findAccepted));
        }

        public SelectedDefectEntry FindAndSelectPreviousDefect(double defectPosition, int lane, bool findAccepted)
        {
            DefectsData data = parent != null ? parent.defectsData : null;
            return data == null ? null : SelectFound(data.FindPreviousDefect(defectPosition, lane, Lanes(config), findAccepted));
        }

        /// <summary>
        /// Places the selection visual anew for the current view; show makes it visible.
        /// </summary>
        public void ReplaceSelectedDefectVisual(bool show)
        {
            // With false, the current visibility stays and the view is only redrawn; hiding needs
            // HideSelectedDefectVisual.
            defectVisualShown |= show;
            base.InvalidateVisual();
        }

        public void ReplaceSelectedEventVisual(bool show)
        {
            eventVisualShown |= show;
            base.InvalidateVisual();
        }

        public void HideSelectedDefectVisual()
        {
            defectVisualShown = false;
            base.InvalidateVisual();
        }

        public void HideSelectedEventVisual()
        {
            eventVisualShown = false;
            base.InvalidateVisual();
        }

        /// <summary>
        /// An accepted defect is drawn lower, and so is its selection.
        /// </summary>
        public void ResizeDefectSelectionVisual(SelectedDefectEntry selectedEntry)
        {
            // Copies only the acceptance state into the stored selection; OnRender reads it to
            // choose the selection's height.
            if (selectedDefect != null && selectedEntry != null)
                selectedDefect.State = selectedEntry.State;
            base.InvalidateVisual();
        }
        #endregion

        #region mouse
        /// <summary>
        /// The defect or event under the point (lane or track -1 for the other kind).
        /// </summary>
        private LaneError HitEntry(RenderView v, Point p, out int lane, out int track, out DefectAcceptedState acceptedState)
        {
            // Lanes take precedence over tracks: a track is looked for only when no lane row holds
            // the point.
            lane = LaneAt(config, p.Y);
            track = lane < 0 ? TrackAt(config, p.Y) : -1;
            acceptedState = DefectAcceptedState.NotAccepted;
            DefectsData data = v.Data;
            // The checks against the captured arrays keep the data lists indexed only within rows
            // this view draws.
            if (data == null || (lane < 0 && track < 0) || lane >= v.LaneYs.Length || track >= v.TrackYs.Length)
                return null;
            double position = v.PositionAt(p.X);
            // The tolerance, in positions, is half the pen width but at least 2 pixels, plus half
            // a cell. Example: pen 3 at size 1.5: max(1.5, 2) = 2 pixels, which is 1.33 positions,
            // plus 0.5 gives 1.83.
            double tolerance = Math.Max(instruments.defectPen != null ? instruments.defectPen.Thickness / 2 : 1, 2) / v.DefectSize + 0.5;
            LaneError best = null;
            double bestDistance = double.MaxValue;
            // A lane hit searches plain defects (list 0) and accepted ones (list 1). The nearest
            // entry wins across both lists, and on a tie the earlier list keeps it because the
            // comparison is strict.
            var lists = lane >= 0 ? new[] { Snapshot(data.Defects[lane]), Snapshot(data.Workflow.AcceptedDefects[lane]) } : new[] { Snapshot(data.TrackEvents[track]) };
            for (int list = 0; list < lists.Length; list++)
            {
                LaneError[] entries = lists[list];
                // Scanning starts one tolerance and half a cell before the point, and stops at the
                // first entry beyond the tolerance or at a null entry.
                for (int i = FirstAtOrAfter(entries, position - tolerance - 0.5); i < entries.Length && entries[i] != null && entries[i].DefectPosition <= position + tolerance; i++)
                {
                    // Distance is measured to the middle of the cell, where DrawEntries strokes
                    // the entry.
                    double distance = Math.Abs(entries[i].DefectPosition + 0.5 - position);
                    if (distance <= tolerance && distance < bestDistance)
                    {
                        best = entries[i];
                        bestDistance = distance;
                        acceptedState = list == 1 ? DefectAcceptedState.Accepted : DefectAcceptedState.NotAccepted;
                    }
                }
            }
            return best;
        }

        private static T ZoneAt<T>(RenderView v, List<T> zones, object zonesLock, Point p, Func<T, Rect> rect) where T : nqUserZone
        {
            // The first zone in list order whose rectangle holds the point wins, so where zones
            // overlap, the earlier one is returned.
            foreach (T zone in Snapshot(zones, zonesLock))
                if (rect(zone).Contains(p))
                    return zone;
            return null;
        }

        private bool IsDraggingSelection
        {
            get { return config != null && config.IsDraggingSelectionRect; }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            RenderView view = CaptureView();
            // Hovering is skipped while a selection rectangle is dragged or the left button is
            // held, so no focus events fire during a drag.
            if (view == null || IsDraggingSelection || e.LeftButton == MouseButtonState.Pressed)
                return;
            int lane, track;
            DefectAcceptedState acceptedState;
            LaneError entry = HitEntry(view, e.GetPosition(this), out lane, out track, out acceptedState);
            // With the same entry and rows there is nothing to change, so neither a redraw nor a
            // repeated focus event happens.
            if (entry == hoverEntry && lane == hoverLane && track == hoverTrack)
                return;
            hoverEntry = entry;
            // Rows are kept only together with an entry, so a miss clears the whole hover.
            hoverLane = entry != null ? lane : -1;
            hoverTrack = entry != null ? track : -1;
            base.InvalidateVisual();
            // Focus events fire only when a new entry is reached, never when one is left.
            if (entry != null && lane >= 0 && DefectFocused != null)
                DefectFocused(lane, entry.DefectPosition);
            if (entry != null && track >= 0 && EventFocused != null)
                EventFocused(track, entry.DefectPosition);
        }

        protected override void OnMouseLeave(MouseEventArgs e)
        {
            base.OnMouseLeave(e);
            if (hoverEntry != null)
            {
                // Only the entry is cleared; OnRender draws a hover only while an entry is set.
                hoverEntry = null;
                base.InvalidateVisual();
            }
        }

        /// <summary>
        /// A press on an edge of the selected user zone grabs that edge; the parent moves it while the
        /// mouse is dragged.
        /// </summary>
        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            mouseDownPoint = e.GetPosition(this);
            // With the mouse captured, the release arrives here even outside the control, so a
            // drag can end anywhere.
            CaptureMouse();
            RenderView view = CaptureView();
            DefectsData data = view != null ? view.Data : null;
            if (data == null)
                return;
            // Only the first selected zone of each kind is looked at, and a selected waste zone
            // takes precedence over a selected ignore zone.
            nqUserWasteZone waste = Snapshot(data.Workflow.UserWasteZoneCollection, data.Workflow.userWasteLock).FirstOrDefaultSelected();
            nqUserIgnoreZone ignore = Snapshot(data.Workflow.UserIgnoreZoneCollection, data.Workflow.userIgnoreLock).FirstOrDefaultSelected();
            if (waste != null)
                GrabEdge(waste, ZoneRect(view, waste, waste.LaneStart, waste.LaneStop), view.Mirrored);
            else if (ignore != null)
                GrabEdge(ignore, ZoneRect(view, ignore, ignore.LaneStart, ignore.LaneStop), view.Mirrored);
        }

        private void GrabEdge(nqUserZone zone, Rect rect, bool mirrored)
        {
            // Pixel tolerance around an edge.
            const double grip = 4;
            Point p = mouseDownPoint;
            bool nearLeft = Math.Abs(p.X - rect.Left) <= grip, nearRight = Math.Abs(p.X - rect.Right) <= grip;
            bool inside = p.Y >= rect.Top - grip && p.Y <= rect.Bottom + grip;
            // Start is the left edge on screen unless the roll is drawn mirrored.
            zone.IsLeftSiteSelected = inside && (mirrored ? nearRight : nearLeft);
            // When a narrow zone puts the point near both sides, the start side wins; top wins
            // over bottom the same way.
            zone.IsRightSiteSelected = inside && !zone.IsLeftSiteSelected && (mirrored ? nearLeft : nearRight);
            bool across = p.X >= rect.Left - grip && p.X <= rect.Right + grip;
            // Web zones span all lanes, so only their horizontal edges can be grabbed.
            zone.IsTopSiteSelected = !zone.IsWebZone && across && Math.Abs(p.Y - rect.Top) <= grip;
            zone.IsBottomSiteSelected = !zone.IsWebZone && across && !zone.IsTopSiteSelected && Math.Abs(p.Y - rect.Bottom) <= grip;
            // The zone counts as grabbed only when some edge was hit, so a press elsewhere
            // releases the grab.
            zone.IsMouseDown = zone.IsLeftSiteSelected || zone.IsRightSiteSelected || zone.IsTopSiteSelected || zone.IsBottomSiteSelected;
            zone.IsMouseMoved = false;
        }

        /// <summary>
        /// The lanes a moved zone covers once its drag ends.
        /// </summary>
        internal void MovedZoneLanes(nqUserZone zone, int laneStart, int laneStop, out Rect rect, out int first, out int last)
        {
            // Uses a fresh view. The rectangle includes the drag offsets, and then the lanes whose
            // centres lie inside it are picked.
            RenderView view = CaptureView();
            rect = ZoneRect(view, zone, laneStart, laneStop);
            SelectLaneRange(rect.Top, rect.Bottom, out first, out last);
        }

        /// <summary>
        /// A release without a drag is a click: on a defect or event it selects it, in a user zone it
        /// selects or unselects the zone, elsewhere on a lane it reports the lane when lanes may be picked.
        /// A moved ignore zone takes its new lanes here; a moved waste zone is confirmed by the waste
        /// selection canvas, which reports the change.
        /// </summary>
        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            ReleaseMouseCapture();
            RenderView view = CaptureView();
            // Releases while a selection rectangle is being dragged are not handled here.
            if (view == null || IsDraggingSelection)
                return;
            DefectsData data = view.Data;
            Point p = e.GetPosition(this);
            if (data != null)
            {
                nqUserIgnoreZone moved = data.Workflow.GetFirstMovedUserIgnoreZone();
                if (moved != null)
                {
                    Rect rect;
                    int first, last;
                    MovedZoneLanes(moved, moved.LaneStart, moved.LaneStop, out rect, out first, out last);
                    // When the moved rectangle holds no lane centre, the lane range stays as it
                    // was, but the move is confirmed anyway.
                    if (last >= first)
                    {
                        moved.LaneStart = first;
                        moved.LaneStop = last;
                    }
                    moved.ConfirmMove();
                    // The zone's rectangle changed, so the cached layer is dropped and drawn anew
                    // at once.
                    InvalidateVisualEmergency();
                    return;
                }
                // While a waste zone is being moved, the release ends here and no click is
                // handled.
                if (data.Workflow.GetFirstMovedUserWasteZone() != null)
                    return;
                // Every zone is released, so the next press starts fresh.
                foreach (nqUserZone zone in Snapshot(data.Workflow.UserWasteZoneCollection, data.Workflow.userWasteLock))
                    zone.IsMouseDown = false;
                foreach (nqUserZone zone in Snapshot(data.Workflow.UserIgnoreZoneCollection, data.Workflow.userIgnoreLock))
                    zone.IsMouseDown = false;
            }
            // A move past the system drag distance on either axis is a drag, so none of the clicks
            // below are handled.
            if (Math.Abs(p.X - mouseDownPoint.X) > SystemParameters.MinimumHorizontalDragDistance
                || Math.Abs(p.Y - mouseDownPoint.Y) > SystemParameters.MinimumVerticalDragDistance)
                return;

            int lane, track;
            DefectAcceptedState acceptedState;
            LaneError entry = HitEntry(view, p, out lane, out track, out acceptedState);
            if (entry != null && lane >= 0)
            {
                // The hit lane and acceptance state go into the new selection; SelectDefect also
                // raises DefectClicked.
                SelectDefect(new SelectedDefectEntry(entry, lane, -1, acceptedState));
                return;
            }
            if (entry != null)
            {
                // An event click moves the shared selection position and shows the event
                // selection.
                selectedPosition = entry.DefectPosition;
                eventVisualShown = true;
                base.InvalidateVisual();
                if (EventClicked != null)
                    EventClicked(entry.DefectPosition, track, entry.EventStorageIndex, -1, entry.DefectStorageIndex);
                return;
            }
            if (data == null)
                return;
            // Waste zones are tested before ignore zones, so where both overlap, the waste zone
            // gets the click.
            nqUserWasteZone waste = ZoneAt(view, data.Workflow.UserWasteZoneCollection, data.Workflow.userWasteLock, p, z => ZoneRect(view, z, z.LaneStart, z.LaneStop));
            if (waste != null)
            {
                nqUserWasteZone previous = Snapshot(data.Workflow.UserWasteZoneCollection, data.Workflow.userWasteLock).FirstOrDefaultSelected();
                data.Workflow.UnselectUserWasteZones();
                // Clicking the selected zone unselects it, and clicking another zone selects that
                // one instead. Example: with A selected, a click on B reports (B, A); a click on A
                // reports (null, A); with none selected, a click on B reports (B, null).
                waste.IsSelected = previous != waste;
                InvalidateVisualEmergency();
                if (UserWasteZoneClicked != null)
                    UserWasteZoneClicked(waste.IsSelected ? waste : null, waste.IsSelected ? previous : waste);
                return;
            }
            nqUserIgnoreZone ignore = ZoneAt(view, data.Workflow.UserIgnoreZoneCollection, data.Workflow.userIgnoreLock, p, z => ZoneRect(view, z, z.LaneStart, z.LaneStop));
            if (ignore != null)
            {
                nqUserIgnoreZone previous = Snapshot(data.Workflow.UserIgnoreZoneCollection, data.Workflow.userIgnoreLock).FirstOrDefaultSelected();
                foreach (nqUserIgnoreZone zone in Snapshot(data.Workflow.UserIgnoreZoneCollection, data.Workflow.userIgnoreLock))
                    zone.Unselect();
                // Same toggle and reported pair as for waste zones; the ignore zones are
                // unselected one by one first.
                ignore.IsSelected = previous != ignore;
                InvalidateVisualEmergency();
                if (UserIgnoreZoneClicked != null)
                    UserIgnoreZoneClicked(ignore.IsSelected ? ignore : null, ignore.IsSelected ? previous : ignore);
                return;
            }
            // Only a click outside every entry and zone reaches this point, and a lane is reported
            // only when lane dragging is enabled.
            lane = LaneAt(config, p.Y);
            if (lane >= 0 && state.IsDraggingLaneEnabled && LaneClicked != null)
            {
                int selected, unselected;
                LaneClickPair(data, lane, out selected, out unselected);
                LaneClicked(selected, unselected);
            }
        }
        #endregion
    }

    /// <summary>
    /// Finds the selected zone in the arrays that Snapshot returns; null entries are skipped, and
    /// null is returned when no zone is selected or the array is empty.
    /// </summary>
    internal static class nqUserZoneArrayExtensions
    {
        public static T FirstOrDefaultSelected<T>(this T[] zones) where T : nqUserZone
        {
            return Array.Find(zones, z => z != null && z.IsSelected);
        }
    }
}

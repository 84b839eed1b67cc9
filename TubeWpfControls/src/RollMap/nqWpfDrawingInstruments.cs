using System.Windows.Media;

namespace TubeWpfControls.RollMap
{
    /// <summary>
    /// Below are the set of drawing instruments (pens and brushes)
    /// there are two sets of <see cref="Pen"/>s and <see cref="Brush"/>es:
    /// one is the set which updates as conditions change (<see cref="nqWpfDrawingInstruments"/>)
    /// the other is used for background printed (<see cref="nqWpfBackgroundDrawingInstruments"/>)
    /// which is different to normal other than the fact that it has an explicit request
    /// to update and static is not required
    /// </summary>
    public class nqWpfDrawingInstruments
    {
        /// <summary>
        /// Defect Pen
        /// </summary>
        public Pen defectPen;
        /// <summary>
        /// Accepted Defect Pen
        /// </summary>
        public Pen acceptedDefectPen;
        /// <summary>
        /// Lane Waste Pen
        /// </summary>
        public Pen laneWastePen;
        /// <summary>
        /// Lane Off Pen
        /// </summary>
        public Pen laneOffPen;
        /// <summary>
        /// Lane Pen (Normal Lane Pan)
        /// </summary>
        public Pen lanePen;
        /// <summary>
        /// Lane Disabled Pen
        /// </summary>
        public Pen laneDisabledPen;
        /// <summary>
        /// Lane Selected Pen
        /// </summary>
        public Pen laneSelectedPen;
        /// <summary>
        /// Lane Disabled Selected Pen
        /// </summary>
        public Pen laneDisabledSelectedPen;
        /// <summary>
        /// Track Pen
        /// </summary>
        public Pen trackPen;
        /// <summary>
        /// Inspection Off Color (Brush)
        /// </summary>
        public Brush inspectionOffBrush;
        /// <summary>
        /// User Waste Zone Brush
        /// </summary>
        public Brush userWasteZoneBrush;
        /// <summary>
        /// User Waste Zone Selected Brush
        /// </summary>
        public Brush userWasteZoneSelectedBrush;
        /// <summary>
        /// User Ignore Zone Brush
        /// </summary>
        public Brush userIgnoreZoneBrush
        {
            // Ignore zones share the waste zone brush, so rebuilding userWasteZoneBrush also
            // changes what this returns; there is no separate ignore brush or flag.
            get { return userWasteZoneBrush; }
        }
        /// <summary>
        /// User Ignore Zone Selected Brush
        /// </summary>
        public Brush userIgnoreZoneSelectedBrush
        {
            // Shares userWasteZoneSelectedBrush in the same way, so it follows
            // _shouldCreateUserWasteSelectedBrush.
            get { return userWasteZoneSelectedBrush; }
        }

        /// <summary>
        /// Create a frozen defect pen
        /// </summary>
        /// <param name="currentDefectSize">The defect size at time of creation</param>
        /// <param name="ConfigurationProvider">The configuration provider that this will be used with</param>
        /// <returns>A defect pen that has been frozen</returns>
        protected internal static Pen _internalCreateFrozenDefectPen(double currentDefectSize, IWpfRollMapControlConfiguraion ConfigurationProvider)
        {
            // Clamps the defect size into [MinDefectVisualWidth, MaxDefectVisualWidth]; with min 2
            // and max 10, a size of 0.5 gives 2, 6 gives 6 and 40 gives 10. If min is above max,
            // min wins only for sizes below it.
            double newDefectWidth = (currentDefectSize >= ConfigurationProvider.MinDefectVisualWidth) ?
                ((currentDefectSize <= ConfigurationProvider.MaxDefectVisualWidth) ?
                    currentDefectSize :
                    ConfigurationProvider.MaxDefectVisualWidth) :
                ConfigurationProvider.MinDefectVisualWidth;
            Pen p = new Pen(ConfigurationProvider.DefectBrush, newDefectWidth);
            // Freezing makes the pen read-only, so it can be shared across draws and used from a
            // thread other than the one that created it; any later change means building a new
            // pen.
            p.Freeze();
            return p;
        }

        /// <summary>
        /// Create a frozen accepted defect pen
        /// </summary>
        /// <param name="currentDefectSize">The defect size at time of creation</param>
        /// <param name="ConfigurationProvider">The configuration provider that this will be used with</param>
        /// <returns>A defect pen that has been frozen as an accepted defect pen</returns>
        protected internal static Pen _internalCreateFrozenAcceptedDefectPen(double currentDefectSize, IWpfRollMapControlConfiguraion ConfigurationProvider)
        {
            // Same clamp as the defect pen; only the brush differs, so a change to either width
            // rule has to be made in both places.
            double newDefectWidth = (currentDefectSize >= ConfigurationProvider.MinDefectVisualWidth) ?
                ((currentDefectSize <= ConfigurationProvider.MaxDefectVisualWidth) ?
                    currentDefectSize :
                    ConfigurationProvider.MaxDefectVisualWidth) :
                ConfigurationProvider.MinDefectVisualWidth;
            Pen p = new Pen(ConfigurationProvider.AcceptedDefectBrush, newDefectWidth);
            p.Freeze();
            return p;
        }

        /// <summary>
        /// Create a frozen Lane Waste Pen
        /// </summary>
        /// <returns>A frozen lane waste marker pen</returns>
        protected internal static Pen _internalCreateFrozenLaneWastePen(IWpfRollMapControlConfiguraion ConfigurationProvider) {
            // Heights below 1.0, including zero and negatives, are raised to a one unit wide pen,
            // so a lane waste marker always stays visible.
            Pen newPen = ConfigurationProvider.LaneWasteHeight >= 1.0 ? new Pen(ConfigurationProvider.LaneWasteBrush, ConfigurationProvider.LaneWasteHeight) : new Pen(ConfigurationProvider.LaneWasteBrush, 1);
            newPen.Freeze();
            return newPen;
        }

        /// <summary>
        /// Create a frozen Lane Off Pen
        /// </summary>
        /// <returns>A frozen Lane Off marker pen</returns>
        protected internal static Pen _internalCreateFrozenLaneOffPen(IWpfRollMapControlConfiguraion ConfigurationProvider) {
            // Same one unit floor as the lane waste pen; a LaneOffHeight of 0.3 draws at 1.
            Pen newPen = ConfigurationProvider.LaneOffHeight >= 1.0 ? new Pen(ConfigurationProvider.LaneOffBrush, ConfigurationProvider.LaneOffHeight) : new Pen(ConfigurationProvider.LaneOffBrush, 1);
            newPen.Freeze();
            return newPen;
        }

        /// <summary>
        /// Create a frozen Lane Pen
        /// </summary>
        /// <returns>A frozen Lane marker pen</returns>
        protected internal static Pen _internalCreateFrozenLanePen(IWpfRollMapControlConfiguraion ConfigurationProvider) {
            // One unit floor on LaneHeight; the disabled and selected lane pens reuse this height,
            // so they keep the same width as the normal lane.
            Pen newPen = ConfigurationProvider.LaneHeight >= 1.0 ? new Pen(ConfigurationProvider.LaneBrush, ConfigurationProvider.LaneHeight) : new Pen(ConfigurationProvider.LaneBrush, 1);
            newPen.Freeze();
            return newPen;
        }

        /// <summary>
        /// Create a frozen Lane Disabled Pen
        /// </summary>
        /// <returns>A frozen Lane Disabled pen</returns>
        protected internal static Pen _internalCreateFrozenLaneDisabledPen(IWpfRollMapControlConfiguraion ConfigurationProvider)
        {
            // Width comes from LaneHeight, not from a height of its own, so a disabled lane lines
            // up with a normal one.
            double mywidth = (ConfigurationProvider.LaneHeight >= 1.0 ? ConfigurationProvider.LaneHeight : 1);
            Pen newPen = new Pen(ConfigurationProvider.LaneDisabledBrush, mywidth);
            newPen.Freeze();
            return newPen;
        }

        /// <summary>
        /// Create a frozen Lane Selected Pen
        /// </summary>
        /// <returns>A frozen Lane Selected marker pen</returns>
        protected internal static Pen _internalCreateFrozenLaneSelectedPen(IWpfRollMapControlConfiguraion ConfigurationProvider) {
            // Uses LaneHeight so a selected lane differs from a normal one only by brush.
            double mywidth = (ConfigurationProvider.LaneHeight >= 1.0 ? ConfigurationProvider.LaneHeight : 1);
            Pen newPen = new Pen(ConfigurationProvider.LaneSelectedBrush, mywidth);
            newPen.Freeze();
            return newPen;
        }

        /// <summary>
        /// Create a frozen Lane Disabled Selected Pen
        /// </summary>
        /// <returns>A frozen Lane Disabled Selected marker pen</returns>
        protected internal static Pen _internalCreateFrozenLaneDisabledSelectedPen(IWpfRollMapControlConfiguraion ConfigurationProvider)
        {
            // Uses LaneHeight with the same one unit floor as the other lane pens.
            double mywidth = (ConfigurationProvider.LaneHeight >= 1.0 ? ConfigurationProvider.LaneHeight : 1);
            Pen newPen = new Pen(ConfigurationProvider.LaneDisabledSelectedBrush, mywidth);
            newPen.Freeze();
            return newPen;
        }

        /// <summary>
        /// Create a frozen Track Pen
        /// </summary>
        /// <returns>A frozen track marker pen</returns>
        protected internal static Pen _internalCreateFrozenTrackPen(IWpfRollMapControlConfiguraion ConfigurationProvider) {
            // TrackHeight below 1.0 is raised to 1 so the track line never disappears.
            double mywidth = (ConfigurationProvider.TrackHeight >= 1.0 ? ConfigurationProvider.TrackHeight : 1);
            Pen newPen = new Pen(ConfigurationProvider.TrackBrush, mywidth);
            newPen.Freeze();
            return newPen;
        }

        /// <summary>
        /// Create a frozen inspection off brush
        /// </summary>
        /// <returns>A frozen inspection off brush</returns>
        protected internal static Brush _internalCreateFrozenInspectionOffBrush(IWpfRollMapControlConfiguraion ConfigurationProvider) {
            // A new brush is built from the colour and frozen, so drawings that already hold the
            // old brush keep their colour.
            SolidColorBrush newBrush = new SolidColorBrush(ConfigurationProvider.InspectionOffColor);
            newBrush.Freeze();
            return newBrush;
        }

        /// <summary>
        /// Create a frozen User Waste brush
        /// </summary>
        /// <returns>A frozen user waste brush</returns>
        protected internal static Brush _internalCreateFrozenUserWasteBrush(IWpfRollMapControlConfiguraion ConfigurationProvider) {
            SolidColorBrush newBrush = new SolidColorBrush(ConfigurationProvider.UserWasteColor);
            newBrush.Freeze();
            return newBrush;
        }

        /// <summary>
        /// Create a frozen User Waste Selected brush
        /// </summary>
        /// <returns>A frozen user waste selected brush</returns>
        protected internal static Brush _internalCreateFrozenUserWasteSelectedBrush(IWpfRollMapControlConfiguraion ConfigurationProvider) {
            SolidColorBrush newBrush = new SolidColorBrush(ConfigurationProvider.UserWasteSelectedColor);
            newBrush.Freeze();
            return newBrush;
        }
    }

    /// <summary>
    /// Same as <see cref="nqWpfDrawingInstruments"/> but allows prerequests to create requested brushes/pens
    /// </summary>
    public class nqWpfBackgroundDrawingInstruments : nqWpfDrawingInstruments
    {
        /// <summary>
        /// Volatile so a flag set on one thread is seen by the thread that runs
        /// CreateRequiredInstruments. Each flag only asks for one pen or brush to be rebuilt.
        /// </summary>
        public volatile bool _shouldCreateDefectPen = false;
        public volatile bool _shouldCreateAcceptedDefectPen = false;
        public volatile bool _shouldCreateLaneWastePen = false;
        public volatile bool _shouldCreateLaneOffPen = false;
        public volatile bool _shouldCreateLanePen = false;
        public volatile bool _shouldCreateLaneDisabledPen = false;
        public volatile bool _shouldCreateLaneSelectedPen = false;
        public volatile bool _shouldCreateLaneDisabledSelectedPen = false;
        public volatile bool _shouldCreateTrackPen = false;
        public volatile bool _shouldCreateInspectionOffBrush = false;
        public volatile bool _shouldCreateUserWasteBrush = false;
        public volatile bool _shouldCreateUserWasteSelectedBrush = false;
        /// <summary>
        /// Rebuilds only the flagged instruments and leaves the rest as they are. Each flag is
        /// cleared after its field is assigned, so a request made while the pen is being built can
        /// be lost. The defect size only affects the two defect pens.
        /// </summary>
        public void CreateRequiredInstruments(double currentDefectSize, IWpfRollMapControlConfiguraion ConfigurationProvider)
        {
            // The defect pen width depends on currentDefectSize, so this flag has to be set again
            // whenever the size changes.
            if (_shouldCreateDefectPen) {
                defectPen = _internalCreateFrozenDefectPen(currentDefectSize, ConfigurationProvider);
                _shouldCreateDefectPen = false;
            }
            if (_shouldCreateAcceptedDefectPen) {
                acceptedDefectPen = _internalCreateFrozenAcceptedDefectPen(currentDefectSize, ConfigurationProvider);
                _shouldCreateAcceptedDefectPen = false;
            }
            if (_shouldCreateLaneWastePen) {
                laneWastePen = _internalCreateFrozenLaneWastePen(ConfigurationProvider);
                _shouldCreateLaneWastePen = false;
            }
            if (_shouldCreateLaneOffPen) {
                laneOffPen = _internalCreateFrozenLaneOffPen(ConfigurationProvider);
                _shouldCreateLaneOffPen = false;
            }
            if (_shouldCreateLanePen) {
                lanePen = _internalCreateFrozenLanePen(ConfigurationProvider);
                _shouldCreateLanePen = false;
            }
            if (_shouldCreateLaneDisabledPen) {
                laneDisabledPen = _internalCreateFrozenLaneDisabledPen(ConfigurationProvider);
                _shouldCreateLaneDisabledPen = false;
            }
            if (_shouldCreateLaneSelectedPen) {
                laneSelectedPen = _internalCreateFrozenLaneSelectedPen(ConfigurationProvider);
                _shouldCreateLaneSelectedPen = false;
            }
            if (_shouldCreateLaneDisabledSelectedPen) {
                laneDisabledSelectedPen = _internalCreateFrozenLaneDisabledSelectedPen(ConfigurationProvider);
                _shouldCreateLaneDisabledSelectedPen = false;
            }
            if (_shouldCreateTrackPen) {
                trackPen = _internalCreateFrozenTrackPen(ConfigurationProvider);
                _shouldCreateTrackPen = false;
            }
            if (_shouldCreateInspectionOffBrush) {
                inspectionOffBrush = _internalCreateFrozenInspectionOffBrush(ConfigurationProvider);
                _shouldCreateInspectionOffBrush = false;
            }
            // Also changes userIgnoreZoneBrush, because that property returns this field.
            if (_shouldCreateUserWasteBrush) {
                userWasteZoneBrush = _internalCreateFrozenUserWasteBrush(ConfigurationProvider);
                _shouldCreateUserWasteBrush = false;
            }
            if (_shouldCreateUserWasteSelectedBrush) {
                userWasteZoneSelectedBrush = _internalCreateFrozenUserWasteSelectedBrush(ConfigurationProvider);
                _shouldCreateUserWasteSelectedBrush = false;
            }
        }
    }
}

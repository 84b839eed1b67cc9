/*
 * Event-argument classes that carry a rectangle (X, Y, Width, Height) inside an area of AreaWidth
 * by AreaHeight, plus an InverseZoom flag. The zone subclasses add Start and Stop values, and the
 * waste and ignore zone classes also add a lane range. Only constructors set these values;
 * everything is exposed read-only. The copy constructors pass the base part up through
 * DefinitionEventArgs(DefinitionEventArgs) and then copy the derived fields themselves.
 */
namespace TubeWpfControls
{
    public class DefinitionEventArgs
    {
        private double mX;
        private double mY;
        private double mWidth;
        private double mHeight;
        private double mAreaWidth;
        private double mAreaHeight;
        private bool mInverseZoom;

        public double X { get { return mX; } }
        public double Y { get { return mY; } }
        public double Width { get { return mWidth; } }
        public double Height { get { return mHeight; } }
        public double AreaWidth { get { return mAreaWidth; } }
        public double AreaHeight { get { return mAreaHeight; } }
        public bool InverseZoom { get { return mInverseZoom; } }


        public DefinitionEventArgs(double x, double y, double width, double height, double areaWidth, double areaHeight, bool inverseZoom)
        {
            mX = x;
            mY = y;
            mWidth = width;
            mHeight = height;
            mAreaWidth = areaWidth;
            mAreaHeight = areaHeight;
            mInverseZoom = inverseZoom;
        }
        /// <summary>
        /// Field-by-field copy that reads the source's private fields directly. A null argument
        /// throws NullReferenceException.
        /// </summary>
        public DefinitionEventArgs(DefinitionEventArgs e)
        {
            mX = e.mX;
            mY = e.mY;
            mWidth = e.mWidth;
            mHeight = e.mHeight;
            mAreaWidth = e.mAreaWidth;
            mAreaHeight = e.mAreaHeight;
            mInverseZoom = e.mInverseZoom;
        }
        
    }
    public class UserZoneDefinitionEventArgs : DefinitionEventArgs
    {
        public double Start { get { return mStart; } }
        public double Stop { get { return mStop; } }

        public UserZoneDefinitionEventArgs(double start, double stop, double x, double y, double width, double height, double areaWidth, double areaHeight, bool inverseZoom)
            : base(x, y, width, height, areaWidth, areaHeight, inverseZoom)
        {
            mStart = start;
            mStop = stop;
        }

        /// <summary>
        /// Wraps existing geometry in a zone. The base copy takes the rectangle, area and
        /// InverseZoom from e, while start and stop are supplied separately.
        /// </summary>
        public UserZoneDefinitionEventArgs(double start, double stop, DefinitionEventArgs e)
            :base(e)
        {
            mStart = start;
            mStop = stop;
        }
        /// <summary>
        /// The cast only selects the base copy constructor, which copies the geometry. Start and
        /// Stop are then copied here from the source's fields.
        /// </summary>
        public UserZoneDefinitionEventArgs(UserZoneDefinitionEventArgs e)
            : base(e as DefinitionEventArgs)
        {
            mStart = e.mStart;
            mStop = e.mStop;
        }

        /// <summary>
        /// Copies only the geometry, so Start and Stop keep their default of 0.
        /// </summary>
        public UserZoneDefinitionEventArgs(DefinitionEventArgs e )
            :base(e)
        {

        }
        /// <summary>
        /// Protected so the copy constructor can read another instance's values and derived classes
        /// can write them.
        /// </summary>
        protected double mStart;
        protected double mStop;
    }

    /// <summary>
    /// A user waste zone drawn on the roll map: over the whole web, or over the lanes FirstLane to
    /// LastLane (both included).
    /// </summary>
    public class UserWasteZoneDefinitionEventArgs : UserZoneDefinitionEventArgs
    {
        public bool IsWebZone { get; }
        public int FirstLane { get; }
        public int LastLane { get; }

        /// <summary>
        /// Whole-web zone: IsWebZone is true and FirstLane and LastLane stay 0. Callers must check
        /// IsWebZone before treating the lane range as meaningful.
        /// </summary>
        public UserWasteZoneDefinitionEventArgs(double start, double stop, DefinitionEventArgs e)
            : base(start, stop, e)
        {
            IsWebZone = true;
        }

        /// <summary>
        /// Lane-limited zone, so IsWebZone stays false. The range is stored exactly as given;
        /// firstLane &lt;= lastLane is not checked.
        /// </summary>
        public UserWasteZoneDefinitionEventArgs(double start, double stop, DefinitionEventArgs e, int firstLane, int lastLane)
            : base(start, stop, e)
        {
            FirstLane = firstLane;
            LastLane = lastLane;
        }
    }

    /// <summary>
    /// A user ignore zone drawn on the roll map over the lanes FirstLane to LastLane (both included).
    /// </summary>
    public class UserIgnoreZoneDefinitionEventArgs : UserZoneDefinitionEventArgs
    {
        public int FirstLane { get; }
        public int LastLane { get; }

        public UserIgnoreZoneDefinitionEventArgs(double start, double stop, DefinitionEventArgs e, int firstLane, int lastLane)
            : base(start, stop, e)
        {
            FirstLane = firstLane;
            LastLane = lastLane;
        }
    }


}

/*
 * Keeps a start/stop span plus editing state for a zone: which sides are selected, mouse state and
 * drawing offsets, none of which goes to XML. ArrangeStartStop normalizes Start and Stop when a
 * zone is constructed and again when ConfirmMove runs after the user edits it. The
 * nqWasteStartStop base persists only Start and Stop as a fixed 16-byte binary record, so
 * IsWebZone reaches XML but not the binary form.
 */
using System;
using System.Xml.Serialization;
using TubeStorage.Binary;

namespace TubeSystem.Objects
{
    public class nqUserZone : nqWasteStartStop
    {
        public Boolean IsWebZone = false;

        [XmlIgnore]
        public Boolean IsSelected = false;

        /// <summary>
        /// Each side-only property requires one side from its own axis and none from the other; for
        /// example, left-only becomes false as soon as top or bottom is also selected.
        /// </summary>
        [XmlIgnore]
        public Boolean IsLeftOnlySiteSelected { get { return IsLeftSiteSelected && !IsTopSiteSelected && !IsBottomSiteSelected; } }
        [XmlIgnore]
        public Boolean IsRightOnlySiteSelected { get { return IsRightSiteSelected && !IsTopSiteSelected && !IsBottomSiteSelected; } }
        [XmlIgnore]
        public Boolean IsTopOnlySiteSelected { get { return !IsLeftSiteSelected && !IsRightSiteSelected && IsTopSiteSelected; } }
        [XmlIgnore]
        public Boolean IsBottomOnlySiteSelected { get { return !IsLeftSiteSelected && !IsRightSiteSelected && IsBottomSiteSelected; } }

        /// <summary>
        /// Corner properties are true when one horizontal side and one vertical side are both
        /// selected.
        /// </summary>
        [XmlIgnore]
        public Boolean IsLeftTopEdgeSelected { get { return IsLeftSiteSelected && IsTopSiteSelected; } }
        [XmlIgnore]
        public Boolean IsLeftBottomEdgeSelected { get { return IsLeftSiteSelected && IsBottomSiteSelected; } }
        [XmlIgnore]
        public Boolean IsRightTopEdgeSelected { get { return IsRightSiteSelected && IsTopSiteSelected; } }
        [XmlIgnore]
        public Boolean IsRightBottomEdgeSelected { get { return IsRightSiteSelected && IsBottomSiteSelected; } }

		[XmlIgnore]
		public Boolean IsLeftSiteSelected = false;
		[XmlIgnore]
		public Boolean IsRightSiteSelected = false;
		[XmlIgnore]
		public Boolean IsTopSiteSelected = false;
		[XmlIgnore]
		public Boolean IsBottomSiteSelected = false;

        [XmlIgnore]
        public Double TopDrawingY = 0;
        [XmlIgnore]
        public Double BottomDrawingY = 0;

        [XmlIgnore]
        public Boolean IsMouseDown = false;
        [XmlIgnore]
        public Boolean IsMouseMoved = false;
        [XmlIgnore]
        public Boolean IsMoveConfirmed = false;

        public nqUserZone()
            : base()
        {
        }

        /// <summary>
        /// Normalizes before storing, so the stored span can differ from the arguments.
        /// </summary>
        public nqUserZone(Double start, Double stop)
        {
            nqUserZone.ArrangeStartStop(ref start, ref stop);
            this.Start = start;
            this.Stop = stop;
        }

        /// <summary>
        /// Snaps a span to whole numbers, and the argument order selects the rule. When start is
        /// below stop, the span widens outward: 2.3 and 5.6 become 2 and 6.
        /// </summary>
        public static void ArrangeStartStop(ref Double aStart, ref Double aStop)
        {
            var z = Math.Min(aStart, aStop);
            var s = Math.Max(aStart, aStop);

            if (aStart < aStop) // on monitor
            {
                aStart = Math.Floor(z);
                aStop = Math.Ceiling(s);
            }
            else // paper mapping
            {
                // Otherwise the span narrows inward: start 5.6 and stop 2.3 give 3 and 5.
                aStart = Math.Floor(z) + 1;
                aStop = Math.Ceiling(s) - 1;

                // Spans shorter than 1 collapse to a single value: the upper bound if it is whole,
                // else the lower bound if it is whole, else their mean rounded away from zero. For
                // example, start 3.7 and stop 3.2 give a mean of 3.45 and so 3, while equal values
                // 2.5 and 2.5 give 3.
                if (Math.Abs(z - s) < 1) // single line on paper
                {
                    var sIsIntergerValue = Math.Floor(s) == s;
                    var zIsIntergerValue = Math.Floor(z) == z;
                    if (sIsIntergerValue)
                    {
                        aStart = aStop = s;
                    }
                    else if (zIsIntergerValue)
                    {
                        aStart = aStop = z;
                    }
                    else
                    {
                        aStart = aStop = Math.Round((s + z) / 2, MidpointRounding.AwayFromZero);
                    }
                }

                else if (aStart > aStop)
                {
                    // Narrowing can cross the bounds when they are whole and exactly 1 apart:
                    // start 3.0 and stop 2.0 first become 3 and 2, and this swap returns 2 and 3.
                    z = Math.Min(aStart, aStop);
                    s = Math.Max(aStart, aStop);

                    aStart = z;
                    aStop = s;
                }
            }
        }

        /// <summary>
        /// Clears every selection and mouse flag, including IsSelected and IsMoveConfirmed, but
        /// leaves the drawing offsets as they are.
        /// </summary>
        public virtual void Unselect()
        {
            IsSelected = IsLeftSiteSelected = IsRightSiteSelected = IsMouseDown = IsMouseMoved = IsMoveConfirmed = false;
            IsTopSiteSelected = IsBottomSiteSelected = false;
        }

        /// <summary>
        /// Normalizes the edited fields in place, then clears the side flags, mouse flags and
        /// drawing offsets. IsSelected is kept and IsMoveConfirmed is set.
        /// </summary>
        public virtual void ConfirmMove()
        {
            ArrangeStartStop(ref this.Start, ref this.Stop);

            IsLeftSiteSelected = IsRightSiteSelected = IsMouseDown = IsMouseMoved = false;
            IsTopSiteSelected = IsBottomSiteSelected = false;
            TopDrawingY = BottomDrawingY = 0;
            IsMoveConfirmed = true;
        }
    }

    /// <summary>
    /// Base span of two doubles. BinaryRead takes Start then Stop in the order BinaryWrite emits,
    /// 16 bytes in each direction. AssignFrom is virtual, so subclasses call it and then copy their
    /// own fields.
    /// </summary>
    public class nqWasteStartStop : IBinaryAccess
    {
        public Double Start = 0;
        public Double Stop = 0;

        #region IMethods
        public virtual void AssignFrom(IAssignable from)
        {
            var v = (nqWasteStartStop)from;
            this.Start = v.Start;
            this.Stop = v.Stop;
        }
        #endregion IMethods

        #region IAccessMethods
        int IBinaryAccess.BinaryRead(IBinaryTypeIO io, System.IO.BinaryReader reader, short aObjectVersion)
        {
            Start = reader.ReadDouble();
            Stop = reader.ReadDouble();
            return this._storageSize;
        }
        int IBinaryAccess.BinaryWrite(IBinaryTypeIO io, System.IO.BinaryWriter writer)
        {
            writer.Write(Start);
            writer.Write(Stop);
            return this._storageSize;
        }
        #endregion IAccessMethods

        #region IBaseMethods
        short IBinaryBase.Version { get { return _version; } set { /*never app managed version*/ } }
        bool IBinaryBase.IsFixedSize { get { return true; } }
        int IBinaryBase.StorageSize { get { return this._storageSize; } }
        #endregion IMethods

        short _version = 0;
        private int _storageSize = 2 * sizeof(Double);
    }
}

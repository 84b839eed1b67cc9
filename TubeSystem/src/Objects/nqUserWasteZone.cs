/*
 * Waste zone that covers either a lane range or, through the two-argument constructor, the whole
 * web. IsIgnorable reports whether every lane the zone touches has been disabled by the user.
 */
using System;
using System.Xml.Serialization;
using TubeStorage.Binary;

namespace TubeSystem.Objects
{
    public class nqUserWasteZone : nqUserZone
    {
        public Int32 LaneStart = 0;
        public Int32 LaneStop = 0;

        [XmlIgnore]
        public Boolean IsMarkedAsAcceptedState = false;

        public nqUserWasteZone()
            : base()
        {
        }

        public nqUserWasteZone(Double startPosition, Double stopPosition, Int32 startLane, Int32 stopLane)
            : base(startPosition, stopPosition)
        {
            this.LaneStart = startLane;
            this.LaneStop = stopLane;
        }

        /// <summary>
        /// LaneStart and LaneStop stay 0 here; IsWebZone marks the zone as web-wide instead.
        /// </summary>
        public nqUserWasteZone(Double startPosition, Double stopPosition)
            : base(startPosition, stopPosition)
        {
            this.IsWebZone = true;
        }

        public override string ToString()
        {
            var z = this;
            return string.Format("IsWebZone: {0}, Start lane: {1}, Stop lane: {2}, Start repeat: {3}, Stop repeat: {4} .", z.IsWebZone, z.LaneStart, z.LaneStop, z.Start, z.Stop);
        }

		/// <summary>
		/// Checks LaneStart through LaneStop inclusive and returns false at the first lane without
		/// lsUserDisabled; for example, lanes 1 to 3 with lane 2 enabled give false. An empty
		/// range, where LaneStart is above LaneStop, returns true. Every index in the range must
		/// exist in laneStates.
		/// </summary>
		public Boolean IsIgnorable(nqLaneState[] laneStates)
		{
			var dolly = true;

			for (int i = LaneStart; i <= LaneStop; ++i)
			{
				if (!laneStates[i].HasFlag(nqLaneState.lsUserDisabled))
				{
					dolly = false;
					break;
				}
			}

			return dolly;
		}

        public override void AssignFrom(IAssignable from)
        {
            base.AssignFrom(from);
            var v = (nqUserWasteZone)from;
            this.LaneStart = v.LaneStart;
            this.LaneStop = v.LaneStop;
        }
    }
}

/*
 * Zone over a repeat range and an inclusive lane range. It mirrors nqUserWasteZone but has no
 * web-wide constructor and no ignorable test.
 */
using System;
using System.Xml.Serialization;
using TubeStorage.Binary;

namespace TubeSystem.Objects
{
	public class nqUserIgnoreZone : nqUserZone
	{
		public Int32 LaneStart = 0;
		public Int32 LaneStop = 0;

		/// <summary>
		/// Not written to XML, so this flag is false again after a reload.
		/// </summary>
		[XmlIgnore]
		public Boolean IsMarkedAsAcceptedState = false;

		protected nqUserIgnoreZone() : base()
		{
		}

		public nqUserIgnoreZone(Double startPosition, Double stopPosition, Int32 startLane, Int32 stopLane) : base(startPosition, stopPosition)
		{
			this.LaneStart = startLane;
			this.LaneStop = stopLane;
		}

		public override string ToString()
		{
			var z = this;
			return string.Format("Start lane: {0}, Stop lane: {1}, Start repeat: {2}, Stop repeat: {3} .", z.LaneStart, z.LaneStop, z.Start, z.Stop);
		}

		/// <summary>
		/// The base call copies Start and Stop first; the cast then requires from to be an
		/// nqUserIgnoreZone.
		/// </summary>
		public override void AssignFrom(IAssignable from)
		{
			base.AssignFrom(from);
			var v = (nqUserIgnoreZone)from;
			this.LaneStart = v.LaneStart;
			this.LaneStop = v.LaneStop;
		}

	}
}

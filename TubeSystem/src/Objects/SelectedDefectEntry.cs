/*
 * Wraps a LaneError with the lane and track it was found in and an accept or reject decision. Lane
 * and track use -1 when not set, and the constructors chain so that each one adds a single field.
 * A null error is replaced with an empty LaneError so the pass-through properties can read it.
 * Copies share the wrapped LaneError reference instead of duplicating it.
 */
using System;


namespace TubeSystem.Objects
{
	public class SelectedDefectEntry
	{
		LaneError		foundEntry;
		DefectAcceptedState	state;
		int				lane = -1;
		int				track = -1;

		public SelectedDefectEntry()
		{
			foundEntry = new LaneError();
			track = -1;
			lane = -1;
		}

		public
			SelectedDefectEntry(LaneError error)
		{
			if (error != null)
			{
				foundEntry = error;
			}
			else
			{
				foundEntry = new LaneError();
			}

			track = -1;
			lane = -1;
		}

		public
			SelectedDefectEntry(LaneError error, int lane)
			: this(error)
		{
			this.lane = lane;
		}

		public
			SelectedDefectEntry(LaneError error, int lane, int track)
			: this(error, lane)
		{
			this.track = track;
		}

		public
			SelectedDefectEntry(LaneError error, int lane, int track, DefectAcceptedState state)
			: this(error, lane, track)
		{
			this.state = state;
		}

		/// <summary>
		/// Skips a null foundEntry, so an existing entry is never overwritten with null. The
		/// LaneError is shared, not copied, so Clone's result and the original see the same object.
		/// </summary>
		public void CopyFrom(SelectedDefectEntry other)
		{
			if (other.foundEntry != null)
			{
				this.foundEntry = other.foundEntry;
			}
			this.lane = other.lane;
			this.track = other.track;
			this.state = other.state;
		}

		public void CopyTo(SelectedDefectEntry target)
		{
			if (this.foundEntry != null)
			{
				target.foundEntry = this.foundEntry;
			}
			target.lane = this.lane;
			target.track = this.track;
			target.state = this.state;
		}

		public SelectedDefectEntry Clone()
		{
			var dolly = new SelectedDefectEntry();
			dolly.CopyFrom(this);
			return dolly;
		}

		public void Accept()
		{
			this.state = DefectAcceptedState.Accepted;
		}

		public void Reject()
		{
			this.state = DefectAcceptedState.NotAccepted;
		}

		/// <summary>
		/// The constructors leave state at the enum's default value, whereas Reset sets Unknown
		/// explicitly.
		/// </summary>
		public void Reset()
		{
			this.foundEntry = new LaneError();
			this.track = -1;
			this.lane = -1;
			this.state = DefectAcceptedState.Unknown;
		}

		public Boolean IsAccepted
		{
			get { return this.state == DefectAcceptedState.Accepted; }
		}

		public Boolean IsNotAccpeted
		{
			get { return this.state == DefectAcceptedState.NotAccepted; }
		}

		public Boolean IsUnknown
		{
			get { return this.state == DefectAcceptedState.Unknown; }
		}

		/// <summary>
		/// The setter accepts null, after which DefectPosition and the two index properties throw
		/// NullReferenceException.
		/// </summary>
		public LaneError FoundEntry
		{
			get { return this.foundEntry; }
			set { this.foundEntry = value; }
		}

		public Double DefectPosition
		{
			get { return this.foundEntry.DefectPosition; }
		}

		public Int32 DefectStorageIndex
		{
			get {return this.foundEntry.DefectStorageIndex; }
		}

		public Int32 EventStorageIndex
		{
			get { return this.foundEntry.EventStorageIndex; }
		}

		public int Lane
		{
			get { return this.lane; }
			set { this.lane = value; }
		}

		public int Track
		{
			get { return this.track; }
			set { this.track = value; }
		}

		public DefectAcceptedState State
		{
			get { return this.state; }
			set { this.state = value; }
		}
	}
}

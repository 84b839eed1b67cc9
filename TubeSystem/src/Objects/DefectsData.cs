namespace TubeSystem.Objects
{
	using System.Diagnostics;
	using System.IO;
	using System.Linq;
	using System.Runtime.Serialization;
	using System.Threading;
	using System.Threading.Tasks;

	using TubeStorage.Binary;
	using TubeSystem.StateManager.Production;

	/// <summary>
	/// Class holds all defects/events data like position and storage index.
	/// </summary>
	/// <remarks>The position or storage index are only valid during the defect/event or ost lifetime.</remarks>
	[DataContract]
	public class DefectsData : IBinaryAccess, IBinaryBase, IDefectsData
	{
		/// <summary>
		///     Initial capacity per lane
		/// </summary>
		protected const int InitialLaneCapacity = 10000;

		/// <summary>
		///     Initial capacity per track
		/// </summary>
		protected const int InitialTrackCapacity = 10000;

		/// <summary>
		///     Initial capacity per lane for OST (OOS)
		/// </summary>
		protected const int InitialLaneWasteCapacity = 200;

		/// <summary>
		///     Initial capacity for Inspection OnOff
		/// </summary>
		public const int InitialLaneOnOffCapacity = 50;

		private nqDefectPresentersRegistrar DefectPresentersRegistrar;
		public nqDefectBookmarksData _bookmarks;

		public object defectBookmarksLock = new object();
		public object referenceBookmarksLock = new object();
		public object WasteOffOnBookmarksLock = new object();
		public object LaneDisabledOffOnBookmarksLock = new object();

		public DefectWorkflowData Workflow;

		public static int MinimumLiveUpdateIntervalInMilliseconds;

		private long Add = 1;

		protected double mPosition;
		private bool reverseDirection;

		/// <summary>
		///     Simple error container one per lane
		/// </summary>
		protected nqListLaneError[] _defects = new[]
			{
				new nqListLaneError(InitialLaneCapacity, 0),
				new nqListLaneError(InitialLaneCapacity, 1),
				new nqListLaneError(InitialLaneCapacity, 2),
				new nqListLaneError(InitialLaneCapacity, 3),
				new nqListLaneError(InitialLaneCapacity, 4),
				new nqListLaneError(InitialLaneCapacity, 5),
				new nqListLaneError(InitialLaneCapacity, 6),
				new nqListLaneError(InitialLaneCapacity, 7),
				new nqListLaneError(InitialLaneCapacity, 8),
				new nqListLaneError(InitialLaneCapacity, 9),
				new nqListLaneError(InitialLaneCapacity, 10),
				new nqListLaneError(InitialLaneCapacity, 11),
				new nqListLaneError(InitialLaneCapacity, 12),
				new nqListLaneError(InitialLaneCapacity, 13),
				new nqListLaneError(InitialLaneCapacity, 14),
				new nqListLaneError(InitialLaneCapacity, 15),
				new nqListLaneError(InitialLaneCapacity, 16),
				new nqListLaneError(InitialLaneCapacity, 17),
				new nqListLaneError(InitialLaneCapacity, 18),
				new nqListLaneError(InitialLaneCapacity, 19),
				new nqListLaneError(InitialLaneCapacity, 20),
				new nqListLaneError(InitialLaneCapacity, 21),
				new nqListLaneError(InitialLaneCapacity, 22),
				new nqListLaneError(InitialLaneCapacity, 23),
				new nqListLaneError(InitialLaneCapacity, 24),
				new nqListLaneError(InitialLaneCapacity, 25),
				new nqListLaneError(InitialLaneCapacity, 26),
				new nqListLaneError(InitialLaneCapacity, 27),
				new nqListLaneError(InitialLaneCapacity, 28),
				new nqListLaneError(InitialLaneCapacity, 29),
				new nqListLaneError(InitialLaneCapacity, 30),
				new nqListLaneError(InitialLaneCapacity, 31)
			};

		/// <summary>
		///     Simple error container one per track
		/// </summary>
		protected nqListLaneError[] _trackEvents = new[]
			{
				new nqListLaneError(InitialTrackCapacity, 0),
				new nqListLaneError(InitialTrackCapacity, 1),
				new nqListLaneError(InitialTrackCapacity, 2),
				new nqListLaneError(InitialTrackCapacity, 3)
			};

		/// <summary>
		/// Single container for web waste
		/// </summary>
		protected internal nqListLaneWaste _webWaste = new nqListLaneWaste(InitialLaneWasteCapacity, 0);

		/// <summary>
		///     Container which holds. Off/On Lane Waste... stop waste means good section
		/// </summary>
		protected nqListLaneWaste[] _laneWaste = new[]
			{
				new nqListLaneWaste(InitialLaneWasteCapacity, 0),
				new nqListLaneWaste(InitialLaneWasteCapacity, 1),
				new nqListLaneWaste(InitialLaneWasteCapacity, 2),
				new nqListLaneWaste(InitialLaneWasteCapacity, 3),
				new nqListLaneWaste(InitialLaneWasteCapacity, 4),
				new nqListLaneWaste(InitialLaneWasteCapacity, 5),
				new nqListLaneWaste(InitialLaneWasteCapacity, 6),
				new nqListLaneWaste(InitialLaneWasteCapacity, 7),
				new nqListLaneWaste(InitialLaneWasteCapacity, 8),
				new nqListLaneWaste(InitialLaneWasteCapacity, 9),
				new nqListLaneWaste(InitialLaneWasteCapacity, 10),
				new nqListLaneWaste(InitialLaneWasteCapacity, 11),
				new nqListLaneWaste(InitialLaneWasteCapacity, 12),
				new nqListLaneWaste(InitialLaneWasteCapacity, 13),
				new nqListLaneWaste(InitialLaneWasteCapacity, 14),
				new nqListLaneWaste(InitialLaneWasteCapacity, 15),
				new nqListLaneWaste(InitialLaneWasteCapacity, 16),
				new nqListLaneWaste(InitialLaneWasteCapacity, 17),
				new nqListLaneWaste(InitialLaneWasteCapacity, 18),
				new nqListLaneWaste(InitialLaneWasteCapacity, 19),
				new nqListLaneWaste(InitialLaneWasteCapacity, 20),
				new nqListLaneWaste(InitialLaneWasteCapacity, 21),
				new nqListLaneWaste(InitialLaneWasteCapacity, 22),
				new nqListLaneWaste(InitialLaneWasteCapacity, 23),
				new nqListLaneWaste(InitialLaneWasteCapacity, 24),
				new nqListLaneWaste(InitialLaneWasteCapacity, 25),
				new nqListLaneWaste(InitialLaneWasteCapacity, 26),
				new nqListLaneWaste(InitialLaneWasteCapacity, 27),
				new nqListLaneWaste(InitialLaneWasteCapacity, 28),
				new nqListLaneWaste(InitialLaneWasteCapacity, 29),
				new nqListLaneWaste(InitialLaneWasteCapacity, 30),
				new nqListLaneWaste(InitialLaneWasteCapacity, 31)
			};

		/// <summary>
		///     Container which holds. lane disabled off/on Bookmark lines.
		/// </summary>
		protected nqListLaneDisabled[] _laneOffOn = new[]
			{
				new nqListLaneDisabled(InitialLaneOnOffCapacity, 0),
				new nqListLaneDisabled(InitialLaneOnOffCapacity, 1),
				new nqListLaneDisabled(InitialLaneOnOffCapacity, 2),
				new nqListLaneDisabled(InitialLaneOnOffCapacity, 3),
				new nqListLaneDisabled(InitialLaneOnOffCapacity, 4),
				new nqListLaneDisabled(InitialLaneOnOffCapacity, 5),
				new nqListLaneDisabled(InitialLaneOnOffCapacity, 6),
				new nqListLaneDisabled(InitialLaneOnOffCapacity, 7),
				new nqListLaneDisabled(InitialLaneOnOffCapacity, 8),
				new nqListLaneDisabled(InitialLaneOnOffCapacity, 9),
				new nqListLaneDisabled(InitialLaneOnOffCapacity, 10),
				new nqListLaneDisabled(InitialLaneOnOffCapacity, 11),
				new nqListLaneDisabled(InitialLaneOnOffCapacity, 12),
				new nqListLaneDisabled(InitialLaneOnOffCapacity, 13),
				new nqListLaneDisabled(InitialLaneOnOffCapacity, 14),
				new nqListLaneDisabled(InitialLaneOnOffCapacity, 15),
				new nqListLaneDisabled(InitialLaneOnOffCapacity, 16),
				new nqListLaneDisabled(InitialLaneOnOffCapacity, 17),
				new nqListLaneDisabled(InitialLaneOnOffCapacity, 18),
				new nqListLaneDisabled(InitialLaneOnOffCapacity, 19),
				new nqListLaneDisabled(InitialLaneOnOffCapacity, 20),
				new nqListLaneDisabled(InitialLaneOnOffCapacity, 21),
				new nqListLaneDisabled(InitialLaneOnOffCapacity, 22),
				new nqListLaneDisabled(InitialLaneOnOffCapacity, 23),
				new nqListLaneDisabled(InitialLaneOnOffCapacity, 24),
				new nqListLaneDisabled(InitialLaneOnOffCapacity, 25),
				new nqListLaneDisabled(InitialLaneOnOffCapacity, 26),
				new nqListLaneDisabled(InitialLaneOnOffCapacity, 27),
				new nqListLaneDisabled(InitialLaneOnOffCapacity, 28),
				new nqListLaneDisabled(InitialLaneOnOffCapacity, 29),
				new nqListLaneDisabled(InitialLaneOnOffCapacity, 30),
				new nqListLaneDisabled(InitialLaneOnOffCapacity, 31)
			};

		/// <summary>
		///     Index number of lane in which last defect has been added
		/// </summary>
		public int _lastLaneNumber;

		/// <summary>
		///     Index number of track in which last event has been added
		/// </summary>
		public int _lastTrackNumber;

		/// <summary>
		///     Lane/track position of last defect/event
		/// </summary>
		public double _lastErrorPosition;

		/// <summary>
		///     Storage index of defect of last defectGroup
		/// </summary>
		public int _lastDefectStorageIndex;

		/// <summary>
		///     Event storage index of last defect group
		/// </summary>
		public int _lastEventStorageIndex;

		/// <summary>
		///     Container with all defects of last defect group
		/// </summary>
		public LaneError _lastDefectEntry;

		protected Stopwatch measureUpdateTime = new Stopwatch();
		protected Task liveUpdateTask;

		protected AutoResetEvent liveUpdateAutoResetEvent = new AutoResetEvent(false);
		protected NotifyAction liveUpdateNotificationType = NotifyAction.UpdateMaximum;
		public System.Action<SelectedDefectEntry> NextDefectReached;

		private SelectedDefectEntry nextDefect = new SelectedDefectEntry();

		private int _fixedStorageSize = -1;

		/// <summary>
		///     Raised to read all machine counters.
		/// </summary>
		public event ReadAllMachineCountersDelegate ReadAllMachineCounters;

		public nqDefectBookmarksData Bookmarks
		{
			get => _bookmarks;
			set => _bookmarks = value;
		}

		int ClearCounter;

		public DefectsData(
			nqDefectPresentersRegistrar aDefectPresentersRegistrar,
			nqBookmarksPresentersRegistrar aBookmarksPresentersRegistrar)
		{
			DefectPresentersRegistrar = aDefectPresentersRegistrar;
			// The bookmarks and workflow receive this instance while the constructor is still
			// running; ResetLastUsedIndicies sets every last-used index to -1 to mean "none".
			_bookmarks = new nqDefectBookmarksData(this, aBookmarksPresentersRegistrar);
			Workflow = new DefectWorkflowData(this);
			ResetLastUsedIndicies();
		}

		public void ReAssignWorkflowData(DefectWorkflowData aFrom)
		{
			DefectWorkflowData new_wf = aFrom;
			Workflow = new_wf;
			// Parent is set by reflection, so the reassigned workflow data points back to this
			// instance; renaming that field would make GetField return null and throw.
			typeof(DefectWorkflowData).GetField(
				"Parent",
				System.Reflection.BindingFlags.NonPublic | 
				System.Reflection.BindingFlags.Public | 
				System.Reflection.BindingFlags.Instance
				).SetValue(new_wf, this);
		}
		#region position

		/// <summary>
		/// Position getter / setter.
		/// </summary>
		public double Position
		{
			get => mPosition;

			set
			{
				// Only a changed value is written; nothing is raised here, and callers notify
				// presenters themselves.
				if (value != mPosition)
					mPosition = value;
			}
		}

		/// <summary>
		/// Maximum position/storage idex etc. The max value which can be handled by this object.
		/// Changing this value not triggers notification of all existing presenters!
		/// </summary>
		public double Maximum { get; set; }

		/// <summary>
		/// Minimum position/storage index etc. Changing this value not triggers notification of all existing covers!
		/// </summary>
		public double Minimum { get; set; }
		#endregion

		#region method for updating presenter(s) and bookmarks

		/// <summary>
		/// Notifies all connected presenters and bookmarks to update themselfes.
		/// </summary>
		/// <param name="action">Indicates what kind of update is requested. If the max position of this inspection data is also changed.</param>
		public void ExternalUpdateAllPresenters(NotifyAction action = NotifyAction.UpdateMaximum)
		{
			NotifyAllPresentersToUpdate(action);
			// Bookmarks are told to refresh after the presenters, as in the live update loop.
			Bookmarks.NewBookmarksRange();
		}

		protected internal void NotifyAllPresentersToUpdate(NotifyAction aNotifyAction)
		{
			if (DefectPresentersRegistrar != null)
				DefectPresentersRegistrar.NotifyUpdate(this, aNotifyAction);
		}

		/// <summary>
		/// Increments the maximum and the current position by the default step and informs all connected presenters if requested.
		/// </summary>
		/// <param name="invalidateVisual">If true than all connected presenters will be informed otherwise not.</param>
		public void IncrementCurrentPositionAndMaximum(bool invalidateVisual)
		{
			// Both values are cut to whole numbers before the step is added, so a fractional
			// position such as 10.7 becomes 11 after one step of 1.
			Maximum = (long)Maximum + Add;
			Position = (long)Position + Add;
			if (invalidateVisual)
				NotifyAllPresentersToUpdate(NotifyAction.UpdateMaximum);
		}

		/// <summary>
		/// Increments the maximum and the current position by the given value and informs all connected presenters if requested.
		/// </summary>
		/// <param name="invalidateVisual">If true than all connected presenters will be informed otherwise not.</param>
		/// <param name="increment">Value added to maximum and position.</param>
		public void IncrementCurrentPositionAndMaximum(bool invalidateVisual, long increment)
		{
			Maximum = (long)Maximum + increment;
			Position = (long)Position + increment;
			if (invalidateVisual)
				NotifyAllPresentersToUpdate(NotifyAction.UpdateMaximum);
		}

		/// <summary>
		/// Sets the current position/index on the given value and informs all connected presenters is requested.
		/// </summary>
		/// <param name="invalidateVisual">If true than all connected presenters will be informed otherwise not.</param>
		/// <param name="newPos"></param>
		public void SetCurrentPosition(bool invalidateVisual, double newPos)
		{
			Position = newPos;
			if (invalidateVisual)
				NotifyAllPresentersToUpdate(NotifyAction.NavigateToCurrent);
		}
		#endregion

		#region methods for Add/Set/Get defects, waste and event on and off

		/// <summary>
		///     Adds a new lane defect at provided lane. Provided lane index starts with 0.
		/// </summary>
		/// <param name="lane">the lane at which the defect should be added</param>
		public LaneError AddLaneDefectOnCurrentPosition(int lane)
		{
			// The bookmark is added before the defect, so lane must be valid (0..31); an invalid
			// lane throws after the bookmark is already added.
			Bookmarks.AddNewDefectBookmark(Position);

			var error = _defects[lane];
			LaneError oLaneError = new LaneError {DefectPosition = Position};
			error.Add(oLaneError);
			error.IncrementLocalChanges();
			NotifyAllPresentersToUpdate(NotifyAction.Invalidate);
			return oLaneError;
		}

		/// <summary>
		///     Adds a new track defect / for older machines create only
		/// </summary>
		/// <param name="track">track index</param>
		private void AddTrackEventOnCurrentPosition(int track)
		{
			Bookmarks.AddNewDefectBookmark(Position);
			var wasteEvent = _trackEvents[track];
			wasteEvent.Add(new LaneError {DefectPosition = Position});
			wasteEvent.IncrementLocalChanges();
			NotifyAllPresentersToUpdate(NotifyAction.Invalidate);
		}

		/// <summary>
		///     Adds a new lane defect at current position with storageindex
		/// </summary>
		/// <param name="lane">lane index</param>
		/// <param name="defectStorageIndex"></param>
		/// <param name="laneWasteState"></param>
		/// <param name="eventStorageIndex"></param>
		/// <param name="suppressNotifyUpdate">If true suppress updates of line graphics so the bookmark positions are visible their as defaults otherwise they overwrite it </param>
		/// <returns>the added lane error / null if not added</returns>
		public LaneError AddLaneDefectOnCurrentPosition(
			int lane,
			int defectStorageIndex,
			WasteState laneWasteState,
			int eventStorageIndex = 0,
			bool suppressNotifyUpdate = false)
		{
			// A defect bookmark is added for every call, including waste Start/Stop calls that
			// record no defect.
			Bookmarks.AddNewDefectBookmark(Position);
			LaneError oLaneError = null;
			// Error, or any state carrying the Sample flag, records a defect; Start and Stop only
			// open or close the lane waste range and return null. Error is compared for equality,
			// while the other states are tested as flags.
			if ((laneWasteState == WasteState.Error) || laneWasteState.HasFlag(WasteState.Sample))
			{
				var error = _defects[lane];
				oLaneError = new LaneError
					             {DefectPosition = Position, DefectStorageIndex = defectStorageIndex, EventStorageIndex = eventStorageIndex};
				error.Add(oLaneError);
				error.IncrementLocalChanges();
			}
			else if (laneWasteState.HasFlag(WasteState.Start)) // turn the ost group on for the lane
			{
				AddLaneWasteStartPosition(lane, Position);
			}
			else if (laneWasteState.HasFlag(WasteState.Stop)) // turn the ost group off for the lane
			{
				// Stop is written as Position - 1 so the closed range ends on the last wasted
				// position; a Start at position 100 followed by a Stop at position 120 gives the
				// range 100..119.
				AddLaneWasteStopPosition(lane, Position - 1);
			}
			if (!suppressNotifyUpdate)
				NotifyAllPresentersToUpdate(NotifyAction.Invalidate);
			return oLaneError;
		}

		/// <summary>
		/// Adds a web waste start or stop position while production run
		/// </summary>
		public void AddWebWaste(WasteState webWaste)
		{
			if (webWaste.HasFlag(WasteState.Start)) // turn ost on?
			{
				AddWebWasteStartPosition(Position);
			}
			else if (webWaste.HasFlag(WasteState.Stop)) // turn ost off?
			{
				// Same rule as for lanes: the range closes one position before the Stop arrives,
				// so position 120 itself is no longer waste.
				AddWebWasteStopPosition(Position - 1);
			}
		}

		/// <summary>
		/// Gets the web and/or lane waste for the position
		/// </summary>
		public uint GetWasteMask(double pos)
		{
			uint result = 0;
			// Lane bits are only set while web waste covers pos, so the result is 0 outside web
			// waste even if lane waste ranges exist there. Bit n stands for lane index n; lanes 0
			// and 2 in waste give 0x5.
			if (_webWaste.IsWaste(pos) != null) // ost 
			{
				uint mask = 0x01; // lane 1
				foreach (var oWaste in _laneWaste)
				{
					if (oWaste.IsWaste(pos) != null)
						result |= mask;
					// 32 lanes fill exactly the 32 bits of the uint mask.
					mask <<= 1;
				}
			}
			return result;
		}

		/// <summary>
		/// Adds a new track defect / for older machines create only
		/// </summary>
		private void AddTrackEventOnCurrentPosition(int track, int eventStorageIndex, int defectStorageIndex = 0)
		{
			Bookmarks.AddNewDefectBookmark(Position);
			var error = _trackEvents[track];
			error.Add(
				new LaneError
				{
					DefectPosition = Position,
					EventStorageIndex = eventStorageIndex,
					DefectStorageIndex = defectStorageIndex
				});
			error.IncrementLocalChanges();
			NotifyAllPresentersToUpdate(NotifyAction.Invalidate);
		}

		public LaneError AddLaneDefect(int lane, int position, int defectStorageIndex = 0, int eventStorageIndex = 0)
		{
			var error = _defects[lane];
			LaneError oLaneError = new LaneError
				                       {
					                       DefectPosition = position,
					                       DefectStorageIndex = defectStorageIndex,
					                       EventStorageIndex = eventStorageIndex
				                       };
			error.Add(oLaneError);
			error.IncrementLocalChanges();
			NotifyAllPresentersToUpdate(NotifyAction.Invalidate);
			// Here the bookmark follows the defect and uses the given position rather than
			// Position.
			Bookmarks.AddNewDefectBookmark(position);
			return oLaneError;
		}

		private LaneError AddTrackEvent(
			int track,
			int position,
			int eventStorageIndex = 0,
			int defectStorageIndex = 0)
		{
			var error = _trackEvents[track];
			LaneError oLaneError = new LaneError
				                       {
					                       DefectPosition = position,
					                       EventStorageIndex = eventStorageIndex,
					                       DefectStorageIndex = defectStorageIndex
				                       };
			error.Add(oLaneError);
			error.IncrementLocalChanges();
			NotifyAllPresentersToUpdate(NotifyAction.Invalidate);
			Bookmarks.AddNewDefectBookmark(position);
			return oLaneError;
		}

		/// <summary>
		///     Adds a new global ost on waste start stop position
		/// </summary>
		/// <param name="startPosition">i.e. lane position at OST starts</param>
		public void AddWebWasteStartPosition(double startPosition)
		{
			lock (WasteOffOnBookmarksLock)
			{
				if (_webWaste.Count > 0)
				{
					var previousLaneWaste = _webWaste[_webWaste.Count - 1];
					// A new start that falls inside or before the previous range cuts that range
					// back to startPosition - 1, so web waste ranges never overlap; an open
					// previous range (Stop == double.MaxValue) is closed the same way.
					if (startPosition <= previousLaneWaste.Stop)
						previousLaneWaste.Stop = startPosition - 1;
				}

				// The new range stays open with Stop == double.MaxValue until
				// AddWebWasteStopPosition closes it.
				_webWaste.Add(new nqWasteStartStop {Start = startPosition, Stop = double.MaxValue});
			}
			NotifyAllPresentersToUpdate(NotifyAction.Invalidate);
		}

		/// <summary>
		///     Sets ost stop position for the actual start position
		/// </summary>
		/// <param name="stopPosition">i.e. lane position at OST ends</param>
		public void AddWebWasteStopPosition(double stopPosition)
		{
			lock (WasteOffOnBookmarksLock)
			{
				// A stop that comes with no start recorded is ignored; with entries present it
				// overwrites the last range's Stop even if that range was already closed.
				if (_webWaste.Count > 0)
				{
					var laneWaste = _webWaste[_webWaste.Count - 1];
					laneWaste.Stop = stopPosition;
				}
			}
			NotifyAllPresentersToUpdate(NotifyAction.Invalidate);
		}

		/// <summary>
		///     Adds a new lane ost start stop position
		/// </summary>
		/// <param name="lane">lane where the ost starts</param>
		/// <param name="startPosition">i.e. lane position at OST starts</param>
		private void AddLaneWasteStartPosition(int lane, double startPosition)
		{
			lock (WasteOffOnBookmarksLock)
			{
				var laneWaste = _laneWaste[lane];
				if (laneWaste.Count > 0)
				{
					// there is already an existing entry
					var lastEntry = laneWaste[laneWaste.Count - 1]; // get the last entry
					// A start after the closed last range opens a new one; a start inside a closed
					// range trims that range instead of adding one; a start while the last range
					// is still open changes nothing, so repeated starts do not stack.
					if (startPosition > lastEntry.Stop)
						laneWaste.Add(new nqWasteStartStop {Start = startPosition, Stop = double.MaxValue});
					else if (lastEntry.Stop != double.MaxValue)
						lastEntry.Stop = startPosition - 1;
				}
				else
					laneWaste.Add(new nqWasteStartStop {Start = startPosition, Stop = double.MaxValue});
				laneWaste.IncrementLocalChanges();
			}
			NotifyAllPresentersToUpdate(NotifyAction.Invalidate);
		}

		/// <summary>
		///     Sets the ost stop position for the actual lane ost start
		/// </summary>
		/// <param name="lane">lane where the ost should be stop</param>
		/// <param name="stopPosition">i.e. lane position at OST ends</param>
		private void AddLaneWasteStopPosition(int lane, double stopPosition)
		{
			lock (WasteOffOnBookmarksLock)
			{
				var laneWaste = _laneWaste[lane];
				if (laneWaste.Count > 0)
				{
					// there is already an existing entry
					var lastEntry = laneWaste[laneWaste.Count - 1]; // get the last entry
					// Only an open range is closed; a second stop for an already closed range is
					// ignored.
					if (lastEntry.Stop == double.MaxValue)
					{
						// there is already an existing entry
						lastEntry.Stop = stopPosition;
						// A range whose Start is double.MinValue is given 0 as its Start once
						// closed, so the stored range begins at the first position.
						if (lastEntry.Start == double.MinValue)
							lastEntry.Start = 0d;
						laneWaste.IncrementLocalChanges();
					}
				}
			}
			NotifyAllPresentersToUpdate(NotifyAction.Invalidate);
		}

		/// <summary>
		///     Adds a new lane ost start stop position
		/// </summary>
		/// <param name="lane">lane where the ost starts</param>
		/// <param name="inspectionOffPosition">i.e. lane position at OST starts</param>
		private void AddLaneInspectionOffPosition(int lane, double inspectionOffPosition)
		{
			lock (LaneDisabledOffOnBookmarksLock)
			{
				var laneDisabled = _laneOffOn[lane];
				if (laneDisabled.Count > 0)
				{
					// there is already an existing entry
					var lastEntry = laneDisabled[laneDisabled.Count - 1]; // get the last entry
					// Same open/trim/ignore rules as AddLaneWasteStartPosition, applied to the
					// lane disabled ranges.
					if (inspectionOffPosition > lastEntry.Stop)
					{
						laneDisabled.Add(new nqLaneDisabledStartStop {Start = inspectionOffPosition, Stop = double.MaxValue});
						// add position far as possible
					}
					else if (lastEntry.Stop != double.MaxValue)
						lastEntry.Stop = inspectionOffPosition - 1;
				}
				else
					laneDisabled.Add(new nqLaneDisabledStartStop {Start = inspectionOffPosition, Stop = double.MaxValue});
				laneDisabled.IncrementLocalChanges();
			}

			NotifyAllPresentersToUpdate(NotifyAction.Invalidate);
		}

		/// <summary>
		///     Sets the ost stop position for the actual lane ost start
		/// </summary>
		/// <param name="lane">lane where the ost should be stop</param>
		/// <param name="inspectionOnPosition">i.e. lane position at OST ends</param>
		private void AddLaneInspectionOnPosition(int lane, double inspectionOnPosition)
		{
			lock (LaneDisabledOffOnBookmarksLock)
			{
				var laneDisabled = _laneOffOn[lane];
				if (laneDisabled.Count > 0)
				{
					// there is already an existing entry
					var lastEntry = laneDisabled[laneDisabled.Count - 1]; // get the last entry
					// Only an open disabled range is closed; a repeated enable is ignored.
					if (lastEntry.Stop == double.MaxValue)
					{
						// there is already an existing entry
						lastEntry.Stop = inspectionOnPosition;
						if (lastEntry.Start == double.MinValue)
							lastEntry.Start = 0d;
						laneDisabled.IncrementLocalChanges();
					}
				}
			}
			NotifyAllPresentersToUpdate(NotifyAction.Invalidate);
		}

		/// <summary>
		/// Inverts all defects, waste, events and on/off for the complete range.
		/// This is only done for rewinders inspections -> rmw export only.
		/// </summary>
		public void InvertEntries(double maximum, bool reverseAll)
		{
			// invert all defects
			foreach (var wasteLane in _defects)
			{
				foreach (var error in wasteLane)
					error.DefectPosition = maximum - error.DefectPosition;
				wasteLane.Reverse();
			}
			// invert all track events
			foreach (var wasteTrack in _trackEvents)
			{
				foreach (var error in wasteTrack)
					error.DefectPosition = maximum - error.DefectPosition;
				wasteTrack.Reverse();
			}

			// invert web waste
			foreach (var wasteStartStop in _webWaste)
			{
				var stop = wasteStartStop.Stop;
				// Start and Stop swap roles when mirrored: with maximum 100 the range 10..20
				// becomes 80..90. An open Stop of double.MaxValue turns into a very large negative
				// Start.
				wasteStartStop.Stop = maximum - wasteStartStop.Start;
				wasteStartStop.Start = maximum - stop;
			}
			_webWaste.Reverse();

			// invert inspection enable/disable ranges
			foreach (var offon in Bookmarks.InspectionOffOnCollection)
			{
				// Off and On swap in the same way as Start and Stop so that Off stays below On.
				var stop = offon.On;
				offon.On = maximum - offon.Off;
				offon.Off = maximum - stop;
			}
			Bookmarks.InspectionOffOnCollection.Reverse();

			// invert lane disabled ranges
			foreach (var laneOffOn in _laneOffOn)
			{
				foreach (var wasteStartStop in laneOffOn)
				{
					var stop = wasteStartStop.Stop;
					wasteStartStop.Stop = maximum - wasteStartStop.Start;
					wasteStartStop.Start = maximum - stop;
				}
				laneOffOn.Reverse();
			}

			// invert lane waste ranges
			foreach (var wasteLane in _laneWaste)
			{
				foreach (var wasteStartStop in wasteLane)
				{
					var stop = wasteStartStop.Stop;
					wasteStartStop.Stop = maximum - wasteStartStop.Start;
					wasteStartStop.Start = maximum - stop;
				}
				wasteLane.Reverse();
			}
			// The workflow data (accepted defects) is mirrored too, so that it keeps lining up
			// with the defect lists.
			Workflow.InvertEntries(maximum, reverseAll);
		}

		/// <summary>
		/// Shifts all defects, waste, events and on/off by provided value.
		/// The value can also be negative and will be subtracted than. The Maximum and Current Position also be adjusted themselves.
		/// </summary>
		/// <param name="shift">Value by which each defecst, set values, on to off value... will be increased.</param>
		/// <param name="activeLanes"></param>
		public void ShiftEntries(double shift, int activeLanes)
		{
			// shift all defects
			foreach (var wasteLane in _defects)
			{
				foreach (var error in wasteLane)
					error.DefectPosition += shift;
			}
			// shift all track events
			foreach (var wasteTrack in _trackEvents)
			{
				foreach (var error in wasteTrack)
					error.DefectPosition += shift;
			}

			// shift web waste
			foreach (var wasteStartStop in _webWaste)
			{
				wasteStartStop.Start += shift;
				// An open Stop of double.MaxValue stays at double.MaxValue after a finite shift,
				// so open ranges stay open.
				wasteStartStop.Stop += shift;
			}

			// shift inspection enable/disable ranges
			foreach (var offon in Bookmarks.InspectionOffOnCollection)
			{
				offon.Off += shift;
				offon.On += shift;
			}

			// shift lane disabled ranges
			foreach (var laneOffOn in _laneOffOn)
			{
				foreach (var wasteStartStop in laneOffOn)
				{
					wasteStartStop.Start += shift;
					wasteStartStop.Stop += shift;
				}
			}

			// shift lane waste ranges
			foreach (var wasteLane in _laneWaste)
			{
				foreach (var wasteStartStop in wasteLane)
				{
					wasteStartStop.Start += shift;
					wasteStartStop.Stop += shift;
				}
			}
			// Maximum and Position move with the entries so the current position keeps its place
			// relative to the data; the next defect is then looked up again from the shifted
			// position.
			Maximum += shift;
			Position += shift;
			Workflow.ShiftEntries(shift);
			SetNextDefect(activeLanes, false);
			NotifyAllPresentersToUpdate(NotifyAction.NavigateToCurrent);
		}
		#endregion
		#region create instances with testdata
		/// <summary>
		///     Creates a list of simple lane errors. The list contains test data for testing purpose.
		/// </summary>
		/// <param name="startIndex">The position where the generated test data should start.</param>
		/// <param name="count">The amount of errors which should be generated.</param>
		/// <param name="initialCapacity">The initial amount of lane errors which can be stored inside of the created list.</param>
		/// <param name="track">If the method is used for track events then this value can be used to distinguish differences in storage and defect position.</param>
		/// <param name="remoteUpdateBit">Index of the update bit.</param>
		/// <returns>Returns a new lane error list with the provided test data.</returns>
		private static nqListLaneError CreateTestLaneErrorsList(
			int startIndex,
			int count,
			int initialCapacity,
			int track,
			int remoteUpdateBit)
		{
			// Storage indices are set apart per track: track 0 position 5 gives defect 1005 and
			// event 2005.
			var wasteEvent = new nqListLaneError(initialCapacity, remoteUpdateBit);
			for (int i = startIndex; i < startIndex + count; i++)
			{
				wasteEvent.Add(
					new LaneError
						{DefectPosition = i, DefectStorageIndex = ((track + 1) * 1000) + i, EventStorageIndex = ((track + 1) * 2000) + i});
			}

			return wasteEvent;
		}
		#endregion

		#region store last entry
		/// <summary>
		/// Resets the saved values for latest defect, etc.
		/// </summary>
		private void ResetLastUsedIndicies()
		{
			_lastLaneNumber = -1;
			_lastTrackNumber = -1;
			_lastErrorPosition = -1;
			_lastDefectStorageIndex = -1;
			_lastEventStorageIndex = -1;
			_lastDefectEntry = null;
		}

		/// <summary>
		/// Save the storage index and other data of the given defect
		/// </summary>
		/// <param name="defect">defect data</param>
		/// <param name="defectPosition">position/storage index where the defect comes from</param>
		/// <param name="laneNumber">defect lane (lane index)</param>
		/// <param name="defectStorageIndex">defect storage index</param>
		public void StoreLastDefectPosition(LaneError defect, double defectPosition, int laneNumber, int defectStorageIndex)
		{
			if (defect == null)
				return; // nothing to do
			_lastDefectEntry = defect;
			_lastErrorPosition = defectPosition;
			_lastLaneNumber = laneNumber; // store lane index not number
			_lastDefectStorageIndex = defectStorageIndex;
		}

		/// <summary>
		/// Save the track storage index and other event data
		/// </summary>
		/// <param name="defect">defect data</param>
		/// <param name="eventPosition">position/storage index where the event comes from</param>
		/// <param name="trackNumber">event track (track index)</param>
		/// <param name="eventStorageIndex">event storage index</param>
		public void StoreLastEventPosition(LaneError defect, double eventPosition, int trackNumber, int eventStorageIndex)
		{
			if (defect == null)
				return; // nothing to do
			_lastDefectEntry = defect;
			_lastErrorPosition = eventPosition;
			_lastTrackNumber = trackNumber; // store track index not number
			_lastEventStorageIndex = eventStorageIndex;
		}
		#endregion

		#region live update
		/// <summary>
		/// requires LiveUpdate loop while open inspection
		/// </summary>
		protected void LiveUpdate()
		{
			while (true)
			{
				// Runs for the whole life of the object on a pool thread. Each Set wakes one pass,
				// and several Sets between passes collapse into one refresh.
				liveUpdateAutoResetEvent.WaitOne();
				NotifyAllPresentersToUpdate(liveUpdateNotificationType);
				Bookmarks.NewBookmarksRange();
			}
		}

		/// <summary>
		/// Moves the current position to the maximum position and also changes the maximum position. The position will be increased.
		/// This method is used during production for inspection position bar to indicate the current/total meters.
		/// </summary>
		public void LivePositionIncrementToMaximum()
		{
			CheckLiveUpdateTaskRunning(NotifyAction.UpdateMaximum);

			IncrementCurrentPositionAndMaximum(false);
			CheckForceNewUpdate();
		}

		/// <summary>
		///     Moves the current position to the maximum position and also changes the maximum position. The position will be
		///     increased.
		/// </summary>
		public void LivePositionSetToMaximum(double position, double maximum)
		{
			CheckLiveUpdateTaskRunning(NotifyAction.UpdateMaximum);

			Position = position;
			Maximum = maximum;
			CheckForceNewUpdate();
		}

		/// <summary>
		/// Increments the current position/index by one and compares the new position with the next defective repeat. If the repeat is reached than event will be called. 
		/// </summary>
		/// <param name="activeLanes"></param>
		public void LivePositionIncrement(int activeLanes)
		{
			CheckLiveUpdateTaskRunning(NotifyAction.NavigateToCurrent);

			// Position never passes Maximum here; once it reaches Maximum, no further defect check
			// takes place.
			if (Position < Maximum)
			{
				Position++;
				// Without a next defect (none yet, or the last one passed) one is looked for.
				if (nextDefect.Lane < 0)
					SetNextDefect(activeLanes, false);
				// The check looks two positions ahead of the new position, so NextDefectReached
				// fires two steps before the defect position is reached.
				if (nextDefect.Lane >= 0 && CheckNextDefect(Position + 2))
				{
					NextDefectReached?.Invoke(nextDefect);
					SetNextDefect(activeLanes, false);
				}
			}
			CheckForceNewUpdate();
		}

		public bool CheckNextDefect(double pos)
		{
			return (nextDefect.DefectPosition <= pos);
		}


		private void SetNextDefect(int activeLanes, bool findAccepted)
		{
			var newDefect = FindNextDefectiveRepeat(Position, activeLanes, findAccepted);
			// When no later defect is found, nextDefect is reset to none (lane -1).
			if (newDefect != null)
				nextDefect.CopyFrom(newDefect);
			else
				nextDefect.Reset();
		}

		protected void CheckForceNewUpdate()
		{
			if (!measureUpdateTime.IsRunning)
			{
				measureUpdateTime.Start();
			}

			// Presenter refreshes are throttled to one per
			// MinimumLiveUpdateIntervalInMilliseconds; increments inside the interval are skipped
			// and get drawn by the next one that lets the refresh through. With the default of 0,
			// every call refreshes.
			if (measureUpdateTime.Elapsed.TotalMilliseconds < MinimumLiveUpdateIntervalInMilliseconds)
				return;

			liveUpdateAutoResetEvent.Set();
			measureUpdateTime.Restart();
		}

		protected void CheckLiveUpdateTaskRunning(NotifyAction notifyAction = NotifyAction.UpdateMaximum)
		{
			// The task is started once, and the notify action is fixed by the first Live* call;
			// later calls with another action do not change liveUpdateNotificationType.
			if (liveUpdateTask == null)
			{
				liveUpdateNotificationType = notifyAction;
				liveUpdateTask = Task.Factory.StartNew(() => LiveUpdate());
			}
		}
		#endregion

		public void UpdateAllToMaximum()
		{
			NotifyAllPresentersToUpdate(NotifyAction.UpdateMaximum);
		}

		#region access methods for IDefectsData (remote) interface
		// ReSharper disable InconsistentNaming
		public void rmwNextMax(bool invalidateVisual, long increment)
		// ReSharper restore InconsistentNaming
		{
			IncrementCurrentPositionAndMaximum(invalidateVisual, increment);
			Bookmarks.NewBookmarksRange();
		}

		/// <summary>
		///     Adds a reference bookmark to the bookmarks data, lane is for debug reasons only
		/// </summary>
		// ReSharper disable InconsistentNaming
		public void rmwAddReferenceOnCurrentPosition(int laneNumber)
		// ReSharper restore InconsistentNaming
		{
			Bookmarks.AddNewReferenceBookmark(mPosition);
		}

		// ReSharper disable InconsistentNaming
		public void rmwAddLaneDefectOnCurrentPosition(int laneNumber)
		// ReSharper restore InconsistentNaming
		{
			// The rmw methods take lane and track numbers starting at 1 and convert them to the
			// 0-based indices used by the arrays; a number of 0 or above 32 (above 4 for tracks)
			// is out of range.
			LaneError error = AddLaneDefectOnCurrentPosition(laneNumber - 1);
			StoreLastDefectPosition(error, mPosition, laneNumber - 1, -1);
		}

		// ReSharper disable InconsistentNaming
		public void rmwAddLaneDefectOnCurrentPosition(
			int laneNumber,
			int defectStorageIndex,
			WasteState laneWasteState,
			int eventStorageIndex = 0,
			bool suppressNotifyUpdate = false)
		// ReSharper restore InconsistentNaming
		{
			LaneError error = AddLaneDefectOnCurrentPosition(
				laneNumber - 1,
				defectStorageIndex,
				laneWasteState,
				eventStorageIndex,
				suppressNotifyUpdate);
			// For waste Start/Stop states, error is null and StoreLastDefectPosition leaves the
			// last-defect fields unchanged.
			StoreLastDefectPosition(error, mPosition, laneNumber - 1, defectStorageIndex);
		}

		// ReSharper disable InconsistentNaming
		public void rmwAddLaneDefect(int laneNumber, int repeatNumber, int defectStorageIndex = 0, int eventStorageIndex = 0)
		// ReSharper restore InconsistentNaming
		{
			LaneError error = AddLaneDefect(laneNumber - 1, repeatNumber, defectStorageIndex, eventStorageIndex);
			// repeatNumber serves as the position, and -1 is stored as the storage index in place
			// of the passed defectStorageIndex.
			StoreLastDefectPosition(error, repeatNumber, laneNumber - 1, -1);
		}

		// ReSharper disable InconsistentNaming
		public void rmwAddLaneInspectionDisabledBookmarkOnCurrentPosition(int laneNumber)
		// ReSharper restore InconsistentNaming
		{
			AddLaneInspectionOffPosition(laneNumber - 1, mPosition);
		}

		// ReSharper disable InconsistentNaming
		public void rmwAddLaneInspectionEnabledBookmarkOnCurrentPosition(int laneNumber)
		// ReSharper restore InconsistentNaming
		{
			// The enabled bookmark closes the disabled range one position before the current one,
			// matching the Start/Stop rule used for waste ranges.
			AddLaneInspectionOnPosition(laneNumber - 1, mPosition - 1);
		}

		// ReSharper disable InconsistentNaming
		public void rmwAddTrackEvent(int trackNumber, int repeatNumber, int eventStorageIndex = 0, int defectStorageIndex = 0)
		// ReSharper restore InconsistentNaming
		{
			LaneError error = AddTrackEvent(trackNumber - 1, repeatNumber, eventStorageIndex, defectStorageIndex);
			StoreLastEventPosition(error, repeatNumber, trackNumber - 1, -1);
		}
		#endregion

		/// <summary>
		///     Clears all internal buffers
		/// </summary>
		public void Clear()
		{
			// Bumped atomically so a remote reader comparing the value from GetAllMachineCounters
			// can tell that the buffers were wiped since its last read, even when position and
			// counts look alike afterwards.
			Interlocked.Increment(ref ClearCounter);
			// Since many things are going - pause BW while clearing
			NotifyAllPresentersToUpdate(NotifyAction.PauseBackgroundWorker);

			foreach (var wasteLane in _defects)
			{
				wasteLane.Clear();
				wasteLane.ResetLocalChanges();
			}
			foreach (var wasteTrack in _trackEvents)
			{
				wasteTrack.Clear();
				wasteTrack.ResetLocalChanges();
			}
			foreach (var wasteprogram in _laneWaste)
			{
				wasteprogram.Clear();
				wasteprogram.ResetLocalChanges();
			}
			// These we can not simply clear - since these data are containing the initial ranges for 
			// 0 defect output. And for best performance, the inspection should start with that ranges.
			foreach (var laneDisabled in _laneOffOn)
			{
				// A lane whose last disabled range is still open (Stop == double.MaxValue) stays
				// disabled after the clear; it gets a fresh open range from 0, while closed or
				// empty lanes end up with no entry.
				bool restoreEntry = true;
				if (laneDisabled.Count == 0)
					restoreEntry = false;
				else if (laneDisabled[laneDisabled.Count - 1].Stop != double.MaxValue)
					restoreEntry = false;
				else
					restoreEntry = true;

				// The open-range check above must run before this Clear, because it reads the last
				// entry that Clear removes.
				laneDisabled.Clear();
				laneDisabled.ResetLocalChanges();

				if (restoreEntry)
				{
					laneDisabled.Add(new nqLaneDisabledStartStop {Start = 0, Stop = double.MaxValue});
					laneDisabled.IncrementLocalChanges();
				}
			}
			_webWaste.Clear();
			mPosition = 0;
			// Maximum and Minimum are reset without notifying presenters; the resume notification
			// carries the refresh.
			Minimum = Maximum = 0;
			ResetLastUsedIndicies();
			// Resume is sent only after every container and the position are reset, so background
			// workers never see a half-cleared state.
			NotifyAllPresentersToUpdate(NotifyAction.ResumeBackgroundWorker);
			// The next-defect marker is reset last; LivePositionIncrement then looks for the next
			// defect again.
			nextDefect?.Reset();
		}

		/// <summary>
		///     Finds a lane error at a certain position
		/// </summary>
		/// <param name="defectPosition">position of the wanted lane error</param>
		/// <returns>instance of Selected Defect Entry if found, null if no lane error found</returns>
		public SelectedDefectEntry FindDefect(double defectPosition, int activeLanes)
		{
			LaneError foundDefect = null;
			DefectAcceptedState defectAcceptedState = DefectAcceptedState.NotAccepted;

			// search all non-discarded (i.e. not Accepted) repeats first...
			int lane;
			// Lanes are scanned in ascending order, and within each lane the non-accepted list is
			// searched before the accepted one; the first match wins, so a lower lane takes
			// priority at equal positions.
			for (lane = 0; lane < activeLanes; lane++)
			{
				// Stop searching at end of loop
				if (foundDefect != null)
					break;

				// First find non-discarded repeats (i.e. Good or Rejected)
				foundDefect = Defects[lane].FirstOrDefault(p => (p.DefectPosition == defectPosition));
				defectAcceptedState = DefectAcceptedState.NotAccepted;

				// Stop searching at end of loop
				if (foundDefect != null)
					break;

				// Then find accepted repeats
				foundDefect = Workflow.AcceptedDefects[lane].FirstOrDefault(p => (p.DefectPosition == defectPosition));
				defectAcceptedState = DefectAcceptedState.Accepted;
				if (foundDefect != null)
					break;
			}

			if (foundDefect == null)
				return null;

			// The lane reported is the loop index at the time of the break, which is the lane
			// holding the match.
			return new SelectedDefectEntry(foundDefect, lane, -1, defectAcceptedState);
		}

		/// <summary>
		/// Finds the next defect of the defects collection.
		/// </summary>
		/// <param name="refDefectPosition">Start position where the search should start at the beginning.</param>
		/// <param name="activeLanes"></param>
		/// <param name="findAccepted"></param>
		/// <returns>Entire found error information.</returns>
		private SelectedDefectEntry FindNextDefectiveRepeat(
			double refDefectPosition,
			int activeLanes,
			bool findAccepted = true)
		{
			int lane;
			int minLane = 0;
			double minDistance = double.MaxValue;
			DefectAcceptedState defectAcceptedState = DefectAcceptedState.Unknown;

			// minX
			LaneError minError = null;
			DefectAcceptedState minDefectAcceptedState = DefectAcceptedState.Unknown;

			// just look for the next defect in every lane list
			for (lane = 0; lane < activeLanes; lane++)
			{
				// The search is strictly greater than refDefectPosition, so a defect at the
				// reference position itself is never returned.
				LaneError oError = Defects[lane].FirstOrDefault(entry => entry.DefectPosition > refDefectPosition);
				defectAcceptedState = DefectAcceptedState.NotAccepted;

				if (findAccepted)
				{
					LaneError acceptedError = Workflow.AcceptedDefects[lane]
						.FirstOrDefault(entry => entry.DefectPosition > refDefectPosition);

					// this accepted defect is before the non-accepted defect... (either closer or in the same lane as the reference)
					if (acceptedError != null && (oError == null
						|| (acceptedError.DefectPosition < oError.DefectPosition && acceptedError.DefectPosition > refDefectPosition)
						|| (acceptedError.DefectPosition == oError.DefectPosition && acceptedError.DefectPosition > refDefectPosition && minLane < lane)))
					{
						oError = acceptedError;
						defectAcceptedState = DefectAcceptedState.Accepted;
					}
				}

				// found next defect greater than current position (i.e. end of last repeat)...
				if (oError != null)
				{
					// ... determine the distance from the previous found defect in the list to the defect found in this lane
					var distance = oError.DefectPosition - refDefectPosition;

					// if next defect in this lane is closer then remember this defect...
					if (distance < minDistance)
					{
						// ... the distance is the smallest so far...
						minDistance = distance;
						// ... remember the defect error, its index and lane...
						minError = oError;
						minLane = lane;
						minDefectAcceptedState = defectAcceptedState;
					}
				}
			}

			if (minError == null)
				return null;

			return new SelectedDefectEntry(minError, minLane, -1, minDefectAcceptedState);
		}

		/// <summary>
		/// Find next defect.
		/// The function searches all lanes or all lanes with the same repeat number begining at aLane to activeLanes.
		/// Then in all other lanes, but in the same repeat number as defectPosition. If there are found more than one error
		/// the first error will be taken.
		/// </summary>
		/// <returns>Null if there no error found, otherwise the next repeat with error</returns>
		public SelectedDefectEntry FindNextDefect(
			double defectPosition,
			int aLane,
			int activeLanes,
			bool findAccepted)
		{
			SelectedDefectEntry oRes = null;

			// Search goes first through the higher lanes at the same position; only when none of
			// them holds a defect does it fall back to the nearest later position over all lanes.
			int lane = aLane + 1;

			double refDefectPosition = defectPosition;
			DefectAcceptedState defectAcceptedState = DefectAcceptedState.Unknown;

			LaneError oError = null;

			while ((lane < activeLanes) && (oError == null))
			{
				oError = Defects[lane].FirstOrDefault(entry => entry.DefectPosition == refDefectPosition);
				defectAcceptedState = DefectAcceptedState.NotAccepted;

				if (findAccepted && (oError == null))
				{
					oError = Workflow.AcceptedDefects[lane].FirstOrDefault(entry => entry.DefectPosition == refDefectPosition);
					defectAcceptedState = DefectAcceptedState.Accepted;
				}

				if (oError != null)
				{
					oRes = new SelectedDefectEntry(oError, lane, -1, defectAcceptedState);
					break;
				}
				lane++;
			}

			if (oError == null) // we have not found a fully error free repeat lane next this repeat...
				oRes = FindNextDefectiveRepeat(refDefectPosition, activeLanes, findAccepted);

			return oRes;
		}

		/// <summary>
		/// Find previous defect.
		/// The function searches all previous repeat begining at end up to the start. Searching in the last repeat starts in lane 49 up to myLane index.
		/// Searching for previous defects big repeat with2 lanes (each 5 meter and only one lane with defect) and current position
		/// at 9 meter along a 50 lane machine:
		/// Repeat 10: 0 lane with defect - Searching goes from 9.9999 in lane 49 down to 9.0 in lane 0 --> No result
		/// Repeat  9: 10 lane with defect - Search goes from 7.999 lane 49 down to 8.0 in lane 0  --> Return entry
		/// Repeat  0: 0 lane with defect - Not reached
		/// If using getping searching for accepted defects and finding accepted entry then compare lane index. If the error lane index is greater than the given defect than skip the accepted entry, to stay in the same repeat. Otherwise 1 lane with accepted defect must be inspected two times to jump over.
		/// </summary>
		public SelectedDefectEntry FindPreviousDefect(
			double defectPosition,
			int alane,
			int activeLanes,
			bool findAccepted)
		{
			SelectedDefectEntry oRes = null;

			// Mirror of FindNextDefect: lower lanes at the same position first, then the nearest
			// earlier position.
			int oLane = alane - 1;

			double refDefectPosition = defectPosition;
			DefectAcceptedState defectAcceptedState = DefectAcceptedState.Unknown;

			LaneError oError = null;

			while (oLane >= 0 && (oError == null))
			{
				oError = Defects[oLane].FirstOrDefault(entry => entry.DefectPosition == refDefectPosition);
				defectAcceptedState = DefectAcceptedState.NotAccepted;

				if (findAccepted && (oError == null))
				{
					oError = Workflow.AcceptedDefects[oLane].FirstOrDefault(entry => entry.DefectPosition == refDefectPosition);
					defectAcceptedState = DefectAcceptedState.Accepted;
				}

				if (oError != null)
				{
					oRes = new SelectedDefectEntry(oError, oLane, -1, defectAcceptedState);
					break;
				}
				oLane--;
			}

			if (oError == null) // we have not found a fully error free repeat lane before this repeat...
			{
				// Find closest defect in prior repeat then
				#region find first/last error less/equal then defect position for all lanes
				oLane =
					activeLanes
					- 1; // we need to search in all lanes axcpt we skip this first. For next repeat we must search now in all lanes
				int startLane = oLane;

				double distance = double.MaxValue;
				LaneError oMinError = null;
				DefectAcceptedState minDefectAcceptedState = DefectAcceptedState.Unknown;
				while (oLane >= 0)
				{
					// LastOrDefault with a strict less-than needs each lane list kept in ascending
					// position order.
					oError = Defects[oLane].LastOrDefault(entry => entry.DefectPosition < refDefectPosition);
					LaneError oAcceptedError =
						Workflow.AcceptedDefects[oLane].LastOrDefault(entry => entry.DefectPosition < refDefectPosition);
					defectAcceptedState = DefectAcceptedState.NotAccepted;

					// if we have a match for the accepted error for the same repeat, then check lane  
					// Then find closer entry in detail
					if ((oAcceptedError != null)
					    && ((oError == null)
					        || (oAcceptedError.DefectPosition == refDefectPosition) &&
					        ((oError.DefectPosition < refDefectPosition) && (startLane < alane))
					        || ((oAcceptedError.DefectPosition == refDefectPosition) &&
					            (oError.DefectPosition == refDefectPosition) && (startLane > oLane) && (startLane < alane))
					        || (((oAcceptedError.DefectPosition > oError.DefectPosition) &&
					             (oAcceptedError.DefectPosition < refDefectPosition))
					            || ((oAcceptedError.DefectPosition == oError.DefectPosition) &&
					                (oAcceptedError.DefectPosition < refDefectPosition) && (startLane > oLane)))))
					{
						oError = oAcceptedError;
						defectAcceptedState = DefectAcceptedState.Accepted;
					}

					if (oError != null)
					{
						// Distance must allways be positiv
						var diff = refDefectPosition - oError.DefectPosition;

						// or compare to see whether defect is closer then recent found
						if (diff < distance)
						{
							distance = diff;
							oMinError = oError;
							startLane = oLane;
							minDefectAcceptedState = defectAcceptedState;
						}
					}
					oLane--;
				}
				if (oMinError != null)
					oRes = new SelectedDefectEntry(oMinError, startLane, -1, minDefectAcceptedState);
				#endregion
			}

			return oRes;
		}

		/// <summary>
		/// Toggles the accepted and rejected defect value.
		/// </summary>
		/// <param name="selectedDefectEntry">Found defect which should be marked as rejected or accepted</param>
		/// <param name="activeLanes"></param>
		/// <returns>New created defect state.</returns>
		public DefectAcceptedState ToggleDefect(SelectedDefectEntry selectedDefectEntry, int activeLanes)
		{
			DefectAcceptedState newState = Workflow.ToggleDefect(selectedDefectEntry);

			// The marker moves on only when the toggled defect is the current next defect and that
			// defect has already been reached.
			if ((newState != DefectAcceptedState.Unknown)
			    && (selectedDefectEntry.DefectPosition == nextDefect.DefectPosition)
			    && CheckNextDefect(selectedDefectEntry.DefectPosition))
			{
				SetNextDefect(activeLanes, false);
			}

			return newState;
		}

		#region Fixed serialize content

		// ReSharper disable once InconsistentNaming
		int IBinaryAccess.BinaryRead(IBinaryTypeIO io, BinaryReader reader, short aObjectVersion)
		{
			// The read order must match BinaryWrite exactly: inspection off/on, lane disabled,
			// lane waste, then web waste.
			_bookmarks.InspectionOffOnCollection = io.BinaryRead(reader);
			_laneOffOn = io.BinaryRead(reader);
			_laneWaste = io.BinaryRead(reader);
			// Data written without the web waste block ends early; the EndOfStreamException is
			// swallowed, and _webWaste keeps its current contents.
			try
			{
				_webWaste = io.BinaryRead(reader);
			}
			catch (EndOfStreamException)
			{
				// missing web waste
			}

			// _fixedStorageSize is always -1 here, which fits IsFixedSize being false.
			return _fixedStorageSize;
		}

		// ReSharper disable once InconsistentNaming
		int IBinaryAccess.BinaryWrite(IBinaryTypeIO io, BinaryWriter writer)
		{
			io.BinaryWrite(writer, _bookmarks.InspectionOffOnCollection);
			io.BinaryWrite(writer, _laneOffOn);
			io.BinaryWrite(writer, _laneWaste);
			io.BinaryWrite(writer, _webWaste);

			return _fixedStorageSize;
		}

		// ReSharper disable once InconsistentNaming
		short IBinaryBase.Version
		{
			get { return 0; }
			set { }
		}

		// ReSharper disable once InconsistentNaming
		bool IBinaryBase.IsFixedSize => false;

		// ReSharper disable once InconsistentNaming
		int IBinaryBase.StorageSize => _fixedStorageSize;

		#endregion

		#region IDefectsDataRead interface implementation
		/// <summary>
		///     Gets the lane disabled ranges for all lanes. There lanes for which no range is disabled.
		/// </summary>
		/// <returns>Lane Disabled Ranges</returns>
		public virtual nqListLaneDisabled[] LaneOffOn => _laneOffOn;

		/// <summary>
		///     Gets the list with all lane errors - one list for each lane.
		/// </summary>
		/// <returns>Lane Errors lists</returns>
		public virtual nqListLaneError[] Defects => _defects;

		/// <summary>
		///     Gets the list with all defect events - one list for each track.
		/// </summary>
		/// <returns>Defect Events</returns>
		public virtual nqListLaneError[] TrackEvents => _trackEvents;

		/// <summary>
		///     Gets the lane waste (ost) ranges for all lanes. There lanes for which no ost range is defined.
		/// </summary>
		/// <returns>Lane Waste Ranges</returns>
		public virtual nqListLaneWaste[] LaneWaste => _laneWaste;

		public virtual nqListLaneWaste WebWaste => _webWaste;

		/// <summary>
		/// Gets all machine counters. This usually the mCurrentLengthAndStatus functions from NmMachine class.
		/// If no handler for machine counters exists all values will be set to default and the bool indicator for production
		/// running will be set to false.
		/// This function can be used to update the graphical inspection ui after importing rmw data.
		/// </summary>
		/// <param name="machineStopped"><b>True</b> if machine is in stop mode, else <b>False</b></param>
		/// <param name="aCurrentProductionState">Indicates the current production state</param>
		/// <param name="aPosition">Indicates the current position.</param>
		/// <param name="aRepeatCounterTotal">Indicates the repeat counter total - total number of repeats ran trough resp. count up repeats/label </param>
		/// <param name="aLabelCounterTotal">Indicates the counter total - total number of labels ran trough resp. count up repeats/label</param>
		/// <param name="aGoodLabelCounterTotal">Indicates the good label counter total - total number of good labels</param>
		/// <param name="aDefectiveLabelCounterTotal">Indicates the defective label counter total - total number of good labels</param>
		/// <param name="aGoodRepeatCounterTotal">Indicates the good repeat counter total - total number of good repeats</param>
		/// <param name="aDefectiveRepeatCounterTotal">Indicates the defective repeat counter total - total number of defective repeats</param>
		/// <param name="aClearCounter">Clear counter</param>
		public virtual void GetAllMachineCounters(
			out bool machineStopped,
			out ProductionStateId aCurrentProductionState,
			out int aClearCounter,
			out double aPosition,
			out int aRepeatCounterTotal,
			out int aLabelCounterTotal,
			out int aGoodLabelCounterTotal,
			out int aDefectiveLabelCounterTotal,
			out int aGoodRepeatCounterTotal,
			out int aDefectiveRepeatCounterTotal)
		{
			if (ReadAllMachineCounters != null)
			{
				// The handler does not give the clear counter or position; both always come from
				// this object below.
				ReadAllMachineCounters(
					out machineStopped,
					out aCurrentProductionState,
					out aRepeatCounterTotal,
					out aLabelCounterTotal,
					out aGoodLabelCounterTotal,
					out aDefectiveLabelCounterTotal,
					out aGoodRepeatCounterTotal,
					out aDefectiveRepeatCounterTotal);
			}
			else
			{
				// With no handler the state is Undefined, all counters are 0 and the machine is
				// reported as running.
				aCurrentProductionState = ProductionStateId.Undefined;
				aRepeatCounterTotal =
					aLabelCounterTotal =
					aGoodLabelCounterTotal =
					aDefectiveLabelCounterTotal =
					aGoodRepeatCounterTotal =
					aDefectiveRepeatCounterTotal =
					0;
				machineStopped = false;
			}
			aPosition = Position;
			aClearCounter = ClearCounter;
		}

		/// <summary>
		///     Gets the combined remote update masks of all containers.
		/// </summary>
		/// <param name="aDefectsUpdateMask"></param>
		/// <param name="aTrackEventsUpdateMask"></param>
		/// <param name="aLaneWasteUpdateMask"></param>
		/// <param name="aLaneOffOnUpdateMask"></param>
		public virtual void GetUpdateMasks(
			out long aDefectsUpdateMask,
			out long aTrackEventsUpdateMask,
			out long aLaneWasteUpdateMask,
			out long aLaneOffOnUpdateMask)
		{
			aDefectsUpdateMask = 0;
			// Each container's remote mask is ORed in, so the result reports which update bits
			// changed across all lanes, not which lane they came from.
			for (int i = 0; i < _defects.Length; i++)
				aDefectsUpdateMask |= _defects[i].GetRemoteMask();

			aTrackEventsUpdateMask = 0;
			for (int i = 0; i < _trackEvents.Length; i++)
				aTrackEventsUpdateMask |= _trackEvents[i].GetRemoteMask();

			aLaneWasteUpdateMask = 0;
			for (int i = 0; i < _laneWaste.Length; i++)
				aLaneWasteUpdateMask |= _laneWaste[i].GetRemoteMask();

			aLaneOffOnUpdateMask = 0;
			for (int i = 0; i < _laneOffOn.Length; i++)
				aLaneOffOnUpdateMask |= _laneOffOn[i].GetRemoteMask();
		}
		#endregion
	}
}

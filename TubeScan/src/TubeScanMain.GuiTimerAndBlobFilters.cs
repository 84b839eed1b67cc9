/*
 * Refreshes the main form's status display on each GUI timer tick: inspection state, queue size,
 * per-lane and total counters, speed, machine status, a speed strobe statistic, camera error
 * counters, ring buffer fill level and CPU usage. It also draws the lane boundary lines, lazily
 * creates static registrar and defect data instances, and builds blob filters from the defect
 * inspection recipes. IsInStripeCorrectionArea tests whether a shifted correction area overlaps
 * the lines held in a ring buffer snapshot. The stepper motor start and stop handlers set flags
 * that a one-shot timer's Elapsed handler later reads and clears.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Timers;
using System.Windows.Forms;
using Native;
using TubeBase;
using TubeBase.SystemQueues;
using TubeContracts.Configuration;
using TubeHardware;
using TubeLog;
using TubeResources;
using TubeRollHistory;
using TubeSpeedAlgorithms;
using TubeSystem.Objects;
using TubeSystem.Workflow.NetCounters;
using Stopwatch = System.Diagnostics.Stopwatch;
using Timer = System.Timers.Timer;


namespace TubeScan
{
	public partial class TubeScanMain : Form, nqIHardwareInfo
	{
		#region wa-97_diagnostics
		/// <summary>
		/// this function is called repreatedly (usually once per second)
		/// it is used to update the statistic and the display values
		/// </summary>
		private void GuiUpdateTimer_Tick(object sender, EventArgs e)
		{
			// Read once, so every lane counter and total shown in this tick comes from the same
			// history object.
			PdfRollDefectHistory tDefectHistory = GD.Production.ActiveRollDefectHistory;
			bool ShowGoodCounter = GD.Settings.ShowGoodCounterInsteadOfDefectiveCounter;
			WorkflowNetCounterButtonViewState workflowCounterViewState = currentWorkflowNetCounterButtonViewState;

			#region update inspection state
			// Has the inspection state changed
			if (GD.Production.InspectionEnabled != inspectionActive)
			{
				// Refresh all controls.
				settingsWindow.ChangeControlsAfterInspectionStateChanged();
				// The cached flag is updated after the refresh, so the settings controls are
				// refreshed only when the state changes, not on every tick.
				inspectionActive = GD.Production.InspectionEnabled;
			}
			#endregion

			#region update defectsincounter-display
			// Rewinder control wins when both settings are on; with neither set, the label keeps
			// whatever text it already had.
			if (GD.Settings.UseRewinderControl)
			{
				lblDefectsInQueue.Text = GD.Production.qFinalStop.Count().ToString();
			}
			else if (GD.Settings.UseDefectSignalControl)
			{
				lblDefectsInQueue.Text = GD.Production.qDefects.Count().ToString();
			}
			#endregion

			#region update defectcounters-display
			// Bit mask for the lane handled in the current loop pass; lane i tests bit i of the
			// active lanes state, so lane 2 uses 0b100.
			uint tActiveLanes = 1; // default: 000..0001

			// The lane state is kept in fields rather than locals.
			var workflowNetCounterInfoItem = WebNetCountersSupport.CommunicationInstance;
			currentActiveLanesState = workflowNetCounterInfoItem.ActiveLanesState;
			workflowHasLaneInformations = workflowNetCounterInfoItem.HasLaneInformations;

			int totalTotal = 0;
			int totalBad = 0;
			int totalGood = 0;
			bool countLabelsAsBadWhenInspectionIsOff = GD.Settings.CountLabelsAsBadWhenInspectionIsOff;
			// For each lane, its total, defective and good counts are added to the running sums,
			// and its button shows either the good or the defective count, depending on
			// ShowGoodCounter.
			for (int i = 0; i < GD.Settings.NumberOfLanes; ++i)
			{
				bool laneIsActive;
				if (workflowHasLaneInformations)
				{// just print correctly the active lanes
					laneIsActive = (currentActiveLanesState & tActiveLanes) != 0;
				}
				else
				{// marking the lane as "not active" would leed to an exception in ActiveDefectCounter
					laneIsActive = true;
				}

				int iC = tDefectHistory.GetLabelCounterOfLane(i);
				// The same flag goes to the bad and the good query, so labels counted while
				// inspection was off are classified the same way in both.
				int iCBad = tDefectHistory.GetDefectiveLabelCounterOfLane(i, countLabelsAsBadWhenInspectionIsOff);
				int iCGood = tDefectHistory.GetGoodLabelCounterOfLane(i, countLabelsAsBadWhenInspectionIsOff);
				totalTotal += iC;
				totalBad += iCBad;
				totalGood += iCGood;

				int lane_DefectCount = ShowGoodCounter ? iCGood : iCBad;
				defectCountButtons[i].Value = lane_DefectCount;
				tActiveLanes <<= 1; // each loop: 00...0010; 00...0100; 00...1000; ...
			} // for
			lastActiveLanesState = currentActiveLanesState;

			// Order net counters and the workflow counter text are pushed only for a QLink press
			// license while production is running.
			if (tsProductionLicense.IsQLinkPress && GD.Production.State.IsInProduction)
			{
				orderNetCounterWindow.UpdateRollInspectionCounters(GD.Production.ActiveRollDefectHistory,
					GD.Production.RollCounter,
					GD.Settings.NumberOfLanes,
					GD.Settings.CountLabelsAsBadWhenInspectionIsOff);
				SetWorkflowCounterText();
			}

			// Label counts are shown only when length display is off and label counting is on;
			// otherwise the repeat counters are formatted through GD.RepeatCounterToText.
			if (!GD.Settings.ShowLengthInsteadOfRepeatCount && GD.Settings.UseLabelCountInsteadOfRepeatCount)
			{
				button_TotalRepeats.Text = tDefectHistory.LabelCounterTotal.ToString();
				button_DefectiveRepeats.Text = (ShowGoodCounter ? tDefectHistory.GetGoodLabelCounterTotal(GD.Settings.CountLabelsAsBadWhenInspectionIsOff) : tDefectHistory.GetDefectiveLabelCounterTotal(GD.Settings.CountLabelsAsBadWhenInspectionIsOff)).ToString();
			}
			else
			{
				button_TotalRepeats.Text = GD.RepeatCounterToText(tDefectHistory.RepeatCounterTotal);
				button_DefectiveRepeats.Text = GD.RepeatCounterToText(ShowGoodCounter ? tDefectHistory.GetGoodRepeatCounterTotal(GD.Settings.CountLabelsAsBadWhenInspectionIsOff) : tDefectHistory.GetDefectiveRepeatCounterTotal(GD.Settings.CountLabelsAsBadWhenInspectionIsOff));
			}


			#endregion
			// current speed in [m/min]
			double dSpeed = GD.Statistic.AverageMachineSpeed_m_per_sec * 60;
			// imperial unit [ft/min]
			double dImperialSpeed = GD.SystemSettings.bMetric ? dSpeed : AuxiliaryFunctions.Convert.Length.From_m_To_ft(dSpeed);

			// In metric mode dSpeed is shown unchanged in m/min; otherwise it is converted to
			// ft/min. For example, an average of 2 m/s gives 120 m/min and the text "120.0".
			lblSpeedValue.Text = dImperialSpeed.ToString("0.0");
			// A stopped machine takes priority over the sync state. The label is updated and a log
			// entry written only when the text changes, so the log gets one line per transition
			// rather than one per tick.
			string newMachineStatusText = GD.Production.MachineStopped ? UserMessages.SYSTEM_STOPPED :
				GD.Production.SyncCorrectionEnabled ? UserMessages.SYSTEM_RUNNING_SYNC_OK : UserMessages.SYSTEM_RUNNING_NO_SYNC;
			if (lastMachineStatusText != newMachineStatusText)
			{
				nqLog.LogInfo("Machine status changed to: " + newMachineStatusText);
				lblMachineStatus.Text = newMachineStatusText;
				lastMachineStatusText = newMachineStatusText;
			}

			#region speed strobe
			// While the speed is above the zero-speed threshold, each tick is counted as above or
			// below the strobe threshold and the elapsed Stopwatch ticks are summed. Once the sum
			// exceeds longSpeedMesurementIntervalInTicks, the fraction of ticks above the strobe
			// threshold is evaluated.
			if (ReallyMonitorSpeedStrobeOption)
			{
				if (dSpeed > speedAboveZeroSpeedThreshold)
				{
					long snapShootTicks = Stopwatch.GetTimestamp();
					// A zero timestamp means there was no previous tick at speed, so the first
					// tick after standstill only records its timestamp and the standstill gap is
					// never added to the interval.
					if (lastLongSpeedMesurementSnapshotTicks > 0L)
					{
						#region collect speed statistic
						if (dSpeed > speedBelowSpeedStrobeThreshold)
						{
							measurementsAboveSpeedStrobeThreshold++;
						}
						else
						{
							measurementsBelowSpeedStrobeThreshold++;
						}
						// The delta is in Stopwatch ticks, the same unit as
						// Stopwatch.GetTimestamp, and not in DateTime ticks.
						long longSpeedMesurementIntervalInTicksDelta = snapShootTicks - lastLongSpeedMesurementSnapshotTicks;
						accumulatedSpeedMesurementIntervalInTicks += longSpeedMesurementIntervalInTicksDelta;
						if (accumulatedSpeedMesurementIntervalInTicks > longSpeedMesurementIntervalInTicks)
						{
							// One of the two counters was just incremented, so count is at least 1
							// and the division is defined. For example, 3 ticks above out of 20
							// gives 0.15, which is above 0.1, so the prompt is required.
							double count = (double)(measurementsAboveSpeedStrobeThreshold + measurementsBelowSpeedStrobeThreshold);
							double fractionMeasurementsAboveSpeedStrobeThreshold = measurementsAboveSpeedStrobeThreshold / count;
							const double fractionMeasurementsAboveSpeedStrobeThreshold_Thresthold = 0.1;
							bool showSpeedStrobeRequired = fractionMeasurementsAboveSpeedStrobeThreshold_Thresthold < fractionMeasurementsAboveSpeedStrobeThreshold;
							// Called after the fraction is computed and whether or not the prompt
							// is needed.
							ResetSpeedStrobeStatistic();
							if (showSpeedStrobeRequired)
							{
								if (!isInShowShowSpeedStrobeRequired)
								{
									// Posted instead of called directly, so
									// ShowSpeedStrobeRequired runs after this tick handler has
									// returned.
									SynchronizationContext.Current.Post((msg) => { ShowSpeedStrobeRequired(); }, null);
								}
							}
						}
						#endregion
					}
					lastLongSpeedMesurementSnapshotTicks = snapShootTicks;
				}
				else
				{
					// Dropping to the zero-speed threshold or below clears the timestamp, so the
					// next tick at speed starts a fresh measurement gap.
					lastLongSpeedMesurementSnapshotTicks = 0L;
				}
			}
			#endregion

			#region update errorCounters-display
			/////////////////
			// COUNTER SUMMARY
			/////////////
			if (mEyeThreadClassObject != null)
			{
				label_TriggersSinceLastMachineStopCounter.Text = mEyeThreadClassObject.TriggersSinceLastMachineStopCounter.ToString();
				// The trigger counter label is visible only while the count is 5 or less.
				label_TriggersSinceLastMachineStopCounter.Visible = mEyeThreadClassObject.TriggersSinceLastMachineStopCounter <= 5;
				label_AllStripeBuffersLocked.Visible = mEyeThreadClassObject.AllStripeBuffersLocked;
				label_AllTraversingBuffersLocked.Visible = mEyeThreadClassObject.AllTraversingBuffersLocked;

				#region camera errors
				string stripeCameraErrorsText;
				bool mcToShort;
				// The fifth field is the master camera's I2C error count, or "-" when there is no
				// master camera; any I2C error also counts as an error for coloring.
				if (mEyeThreadClassObject.MasterCamera != null)
				{
					mcToShort = mEyeThreadClassObject.MasterCamera.I2CErrors.Errors > 0L;
					stripeCameraErrorsText = String.Format("SC: {0} / {1} / {2} / {3} / {4}",
						mEyeThreadClassObject.CameraErrors.StripeCameras.IS_CAP_STATUS_Errors.IS_CAP_STATUS_USB_TRANSFER_FAILED_Errors,
						mEyeThreadClassObject.CameraErrors.StripeCameras.IS_CAP_STATUS_Errors.IS_CAP_STATUS_DEV_TIMEOUT_Errors,
						mEyeThreadClassObject.CameraErrors.StripeCameras.IS_CAP_STATUS_Errors.IS_CAP_STATUS_API_NO_DEST_MEM_Errors,
						mEyeThreadClassObject.CameraErrors.StripeCameras.OtherErrors,
						mEyeThreadClassObject.MasterCamera.I2CErrors.Errors);
				}
				else
				{
					mcToShort = false;
					stripeCameraErrorsText = String.Format("SC: {0} / {1} / {2} / {3} / -",
						mEyeThreadClassObject.CameraErrors.StripeCameras.IS_CAP_STATUS_Errors.IS_CAP_STATUS_USB_TRANSFER_FAILED_Errors,
						mEyeThreadClassObject.CameraErrors.StripeCameras.IS_CAP_STATUS_Errors.IS_CAP_STATUS_DEV_TIMEOUT_Errors,
						mEyeThreadClassObject.CameraErrors.StripeCameras.IS_CAP_STATUS_Errors.IS_CAP_STATUS_API_NO_DEST_MEM_Errors,
						mEyeThreadClassObject.CameraErrors.StripeCameras.OtherErrors);
				}

				label_StripeCamerasErrors.Text = stripeCameraErrorsText;
				// The non-short-circuit | evaluates both operands. The label is only ever set to
				// red here and never set back, so it stays red once an error has been seen.
				if (mEyeThreadClassObject.CameraErrors.StripeCameras.ErrorOccured | mcToShort)
				{
					label_StripeCamerasErrors.ForeColor = Color.Red;
				}

				string traversingCameraErrorsText;
				bool tcToShort;
				// Same layout as the stripe camera text, with the traversing camera's own I2C
				// count as the fifth field.
				if (mEyeThreadClassObject.TraversingCamera != null)
				{
					tcToShort = mEyeThreadClassObject.TraversingCamera.I2CErrors.Errors > 0L;
					traversingCameraErrorsText = String.Format("TC: {0} / {1} / {2} / {3} / {4}",
						mEyeThreadClassObject.CameraErrors.TraversingCamera.IS_CAP_STATUS_Errors.IS_CAP_STATUS_USB_TRANSFER_FAILED_Errors,
						mEyeThreadClassObject.CameraErrors.TraversingCamera.IS_CAP_STATUS_Errors.IS_CAP_STATUS_DEV_TIMEOUT_Errors,
						mEyeThreadClassObject.CameraErrors.TraversingCamera.IS_CAP_STATUS_Errors.IS_CAP_STATUS_API_NO_DEST_MEM_Errors,
						mEyeThreadClassObject.CameraErrors.TraversingCamera.OtherErrors,
						mEyeThreadClassObject.TraversingCamera.I2CErrors.Errors);

				}
				else
				{
					tcToShort = false;
					traversingCameraErrorsText = String.Format("TC: {0} / {1} / {2} / {3} / -",
						mEyeThreadClassObject.CameraErrors.TraversingCamera.IS_CAP_STATUS_Errors.IS_CAP_STATUS_USB_TRANSFER_FAILED_Errors,
						mEyeThreadClassObject.CameraErrors.TraversingCamera.IS_CAP_STATUS_Errors.IS_CAP_STATUS_DEV_TIMEOUT_Errors,
						mEyeThreadClassObject.CameraErrors.TraversingCamera.IS_CAP_STATUS_Errors.IS_CAP_STATUS_API_NO_DEST_MEM_Errors,
						mEyeThreadClassObject.CameraErrors.TraversingCamera.OtherErrors);
				}

				label_TraversingCameraErrors.Text = traversingCameraErrorsText;
				if (mEyeThreadClassObject.CameraErrors.TraversingCamera.ErrorOccured | tcToShort)
				{
					label_TraversingCameraErrors.ForeColor = Color.Red;
				}

				#endregion
			}

			// closer to 0 -> less lag, closer to 1: more lag
			double lineLag = Math.Min(1, (TubeBase.GD.Statistic.LineLag / 131072d));

			// LineLag is divided by 131072 and capped at 1, so a lag of 65536 gives a fill level
			// of 0.5 and anything from 131072 up shows as full.
			gfl_StripedRingBuffer.FillLevel = lineLag;
			// The CPU counter's next sample is rounded to a whole number for display.
			label_CpuUsage.Text = performanceCounterCpuUsage.NextValue().ToString("0");
			#endregion update errorCounters-display
		} // GuiUpdateTimer_Tick()

		/// <summary>
		/// Draws the lane boundaries
		/// </summary>
		private void DrawLanesOnGraphics(Graphics eGraphics)
		{
			// Every boundary line runs from y = 0 down to twice the extended lane button panel's
			// height.
			int tEndOfLaneArrows = (2 * panel_LaneButtonsExtended.Height);

			// Red marks the lane divider move mode; turquoise is the normal color.
			Pen tBorderPen = ReInitLaneDividersMoveMode ? Pens.Red : Pens.Turquoise;

			// Left area border:
			eGraphics.DrawLine(tBorderPen, butLeftLaneBoundary.Left, 0, butLeftLaneBoundary.Left, tEndOfLaneArrows);
			// Right area border:
			eGraphics.DrawLine(tBorderPen, butRightLaneBoundary.Right, 0, butRightLaneBoundary.Right, tEndOfLaneArrows);

			// draw in-between lane borders
			for (int i = 1; i < GD.Settings.NumberOfLanes; ++i)
			{
				// The boundary between lane i-1 and lane i is drawn at the horizontal centre of
				// button i-1. Starting at 1 gives n-1 inner lines for n lanes, in addition to the
				// two outer borders.
				int tLaneBoundaryPosition = laneButtons[i - 1].Left + laneButtons[i - 1].Width / 2;
				eGraphics.DrawLine(tBorderPen, tLaneBoundaryPosition, 0, tLaneBoundaryPosition, tEndOfLaneArrows);
			}
		}

		#endregion

		protected static DefectsData DefectsDataInstance
		{
			get
			{
				// Created on first access, in server or client form according to the start
				// parameters, and then reused.
				if (mDefectsDataInstance == null)
				{
					return mDefectsDataInstance = CreateDefectsDataInstanceAsServer(GD.StartParams.ServerMode);
				}
				return mDefectsDataInstance;
			}
		}

		public static nqDefectPresentersRegistrar DefectPresentersRegistrarInstance
		{
			get
			{
				// Created on first access and returned unchanged afterwards.
				if (mDefectPresentersRegistrarInstance == null)
				{
					return mDefectPresentersRegistrarInstance = new nqDefectPresentersRegistrar();
				}
				return mDefectPresentersRegistrarInstance;
			}
		}

		protected static nqBookmarksPresentersRegistrar BookmarksPresentersRegistrarInstance
		{
			get
			{
				// Created on first access and returned unchanged afterwards.
				if (mBookmarksPresentersRegistrarInstance == null)
				{
					return mBookmarksPresentersRegistrarInstance = new nqBookmarksPresentersRegistrar();
				}
				return mBookmarksPresentersRegistrarInstance;
			}
		}

		/// <summary>
		/// Returns a 2×N table of every (dx, dy) offset in the rectangle around a point, row by row
		/// with x changing fastest; row 0 holds dx and row 1 holds dy. For example, xDistance 1 and
		/// yDistance 0 give N = 3 and the columns (-1,0), (0,0), (1,0).
		/// </summary>
		private static int[,] FillOffsets(int xDistance, int yDistance)
		{
			int[,] r_Offsets = new int[2, ((xDistance * 2 + 1) * (yDistance * 2 + 1))];
			int i = 0;
			for (int my = -yDistance; my <= yDistance; my++)
			{
				for (int mx = -xDistance; mx <= xDistance; mx++)
				{
					r_Offsets[0, i] = mx;
					r_Offsets[1, i] = my;
					++i;
				}
			}
			return r_Offsets;
		}

		/// <summary>
		/// Expects at least three filters in the order primary, secondary, matrix. Each one gets
		/// its own zone recipe, but the common settings always come from the primary defect
		/// inspection setting.
		/// </summary>
		private static void FillAllBlobFilters(nqBlobFilter[] blobFilters)
		{
			nqBlobFilter blobFilterDefects = blobFilters[0];
			nqBlobFilter blobFilterSecondaryDefects = blobFilters[1];
			nqBlobFilter blobFilterMatrixDefects = blobFilters[2];

			FillBlobFilterData(blobFilterDefects, GD.Settings.HRDefectInspectionSetting, GD.Settings.HRDefectInspectionSetting);

			FillBlobFilterData(blobFilterSecondaryDefects, GD.Settings.HRSecondaryDefectInspectionSetting, GD.Settings.HRDefectInspectionSetting);

			FillBlobFilterData(blobFilterMatrixDefects, GD.Settings.HRMatrixDefectInspectionSetting, GD.Settings.HRDefectInspectionSetting);
		}

		private static void FillBlobFilterData(nqBlobFilter blobFilter, IHRDefectInspectionRecipe zoneSettings, nqHRDefectInspectionSetting commonSettings)
		{
			// MinWidth and MinHeight set both the blob size limits and the area sub-filter window.
			int minSideLength = zoneSettings.MinWidth;
			int minAreaLength = zoneSettings.MinHeight;
			// Defect doesn't need to be bigger than this in all dimensions:
			blobFilter.MinBlobWidth = minSideLength;
			blobFilter.MinBlobHeight = minAreaLength;

			// Coupled filtering is taken from the common settings, so all three filters share it
			// whatever the zone recipe holds.
			blobFilter.CoupledSizeFiltering = commonSettings.CoupledFiltering;

			blobFilter.AreaSubFilterEnabled = true;

			blobFilter.MinAreaWidth = minSideLength;
			blobFilter.MinAreaHeight = minAreaLength;

			blobFilter.MinAreaDensityInPercent = zoneSettings.MinDensityInPercent;

			// The exclusion size is fixed at 2×2 and is not taken from any recipe.
			blobFilter.MinBlobExclusionWidth = 2;
			blobFilter.MinBlobExclusionHeight = 2;

			blobFilter.MinBlobSplashWidth = zoneSettings.SplashLengthX;
			blobFilter.MinBlobSplashHeight = zoneSettings.SplashLength;
		}

		private static nqBlobFilter[] CreateDefaultBlobFilters()
		{
			// Three filters, one for each slot that FillAllBlobFilters reads.
			return new nqBlobFilter[]
			{
				CreateDefaultBlobFilter(),
				CreateDefaultBlobFilter(),
				CreateDefaultBlobFilter()
			};
		}

		private static nqBlobFilter CreateDefaultBlobFilter()
		{
			int width_of_blob_filter = GD.Settings.StripeWidthTotal;
			// Each filter spans the full stripe width and the maximum camera repeat height in
			// lines, starting from fixed 12×12 minimums that FillBlobFilterData can later
			// overwrite.
			return new nqBlobFilter(width_of_blob_filter, GD.Settings.MaxCameraRepeatHeight_lines, 1)
			{
				MinBlobWidth = 12,
				MinBlobHeight = 12,
				CoupledSizeFiltering = false,
				AreaSubFilterEnabled = true,
				MinAreaWidth = 12,
				MinAreaHeight = 12,
				MinAreaDensityInPercent = 100,
				MinBlobExclusionWidth = 2,
				MinBlobExclusionHeight = 2,
				MinBlobSplashWidth = 3,
				MinBlobSplashHeight = 3
			};
		}

		/// <summary>
		/// Correct as long one line in question is in the stripe buffer
		/// </summary>
		private bool IsInStripeCorrectionArea(long processedLines, ExclusiveNativeSnapshootBuffer stripedBitmapRingBufferSnapshot, long aStripeCorrectionAreaStart, long aStripeCorrectionAreaEnd, int aRegY)
		{
			// The number of lines currently held in the snapshot.
			long lines = stripedBitmapRingBufferSnapshot.RowsInUse;
			bool stripeCorrectionArea = false;
			// A start of 0 or less means no correction area is set, and the method returns false.
			// Otherwise both ends are shifted by aRegY, and the result is true unless the buffered
			// range [processedLines, processedLines + lines] lies wholly before the start or
			// wholly after the end. For example, 1000 + 200 ≥ 1150 and 1000 ≤ 1300 gives true.
			if (aStripeCorrectionAreaStart > 0)
			{
				// is set
				aStripeCorrectionAreaStart = aStripeCorrectionAreaStart + aRegY;
				aStripeCorrectionAreaEnd = aStripeCorrectionAreaEnd + aRegY;
				stripeCorrectionArea = !(processedLines + lines < aStripeCorrectionAreaStart || processedLines > aStripeCorrectionAreaEnd);
			}
			return stripeCorrectionArea;
		}

		#region Schrittmotor Korrektur
		/// <summary>
		/// Created on first use. GetTimer makes it disabled and one-shot (AutoReset false), so each
		/// start raises Elapsed at most once, on a thread pool thread as System.Timers.Timer does.
		/// </summary>
		private Timer Timer
		{
			get
			{
				if (_timer == null)
				{
					_timer = GetTimer();
				}
				return _timer;
			}
		}

		private Timer GetTimer()
		{
			var tTimer = new Timer
			{
				Enabled = false,
				AutoReset = false
			};
			tTimer.Elapsed += Timer_Elapsed;
			return tTimer;
		}

		/// <summary>
		/// resets the started flag unless the stepper motor has stopped
		/// </summary>
		private void Timer_Elapsed(object sender, ElapsedEventArgs e)
		{
			// If the motor has not been reported stopped when the timer elapses, the started flag
			// is cleared.
			if (stepperMotorStopped == false)
			{
				stepperMotorStarted = false;
			}
		}

		private void TraversingCamera_StepperMotorStopped(double currentPositionInMm)
		{
			stepperMotorStopped = true;
		}

		private void TraversingCamera_StepperMotorStarted(double targetPositionInMm)
		{
			// The one-shot timer is stopped before the started flag is set.
			Timer.Stop();
			stepperMotorStarted = true;
		}
		#endregion
	}
}

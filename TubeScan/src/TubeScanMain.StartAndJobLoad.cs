/*
 * Handles the main window's start-up, job loading and a set of status handlers that move
 * themselves onto the UI thread before touching controls. On load, the form initializes global
 * data from the configuration directory, subscribes to system-provider, debug and production
 * events, and routes every modal-display hook through the window manager. Loading a job takes two
 * phases: SystemProvider_LoadNewJob shows a top-most progress message and starts a reset thread,
 * and that thread's stop callback leads to _OnLoadNewJob, which reinitializes from the job
 * directory, loads the reference image and zone map, and closes the message. The line-count
 * handlers compare accumulated and processed lines to set the sync LED, stop inspection and limit
 * repeated error logging through showDataOverrunMessage. A simulation path loads a job from the
 * simulation input folder and starts the processing and camera threads.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using TubeBase;
using TubeContracts.Enums;
using TubeControls;
using TubeForms;
using TubeSystem;
using TubeLog;
using TubeSystem.StateManager;
using TubeSystem.StateManager.Production;
using TubeSystem.Workflow;
using TubeContracts;
using Color = System.Drawing.Color;
using DateTime = System.DateTime;
using Font = System.Drawing.Font;
using TubeAlgorithms;
using Native;

namespace TubeScan
{
	public partial class TubeScanMain : Form, TubeHardware.nqIHardwareInfo
	{
		LiveAverageWindowWPF liveAverageWindowWPF = new LiveAverageWindowWPF();

		DefectWindowWPF defectWindowWPF = new DefectWindowWPF();

		private WorkflowNetCounterButtonViewState currentWorkflowNetCounterButtonViewState = WorkflowNetCounterButtonViewState.ShowNetCounter;
		ExitWindow exitWindow = new ExitWindow();

		/// <summary>
		/// Both lane-state fields start at UInt32.MaxValue, with every bit set.
		/// </summary>
		private uint lastActiveLanesState = UInt32.MaxValue;
		private uint currentActiveLanesState = UInt32.MaxValue;
		TubeBase.nqFastNcc64x64 fastNcc64x64 = new TubeBase.nqFastNcc64x64();
		int[,] mNCCoffsetsXY = FillOffsets(4, 4);
		bool compareMinMaxLiveToRef = true;
		bool compareMinMaxRefToLive = true;
		bool combinedAnalyze = true;
		TubeAlgorithms.nqFineInspection fineInspection = new TubeAlgorithms.nqFineInspection();
		TubeAlgorithms.nqFineInspection.TimeProfileCreateMinMax profileMM = new nqFineInspection.TimeProfileCreateMinMax();
		TubeAlgorithms.nqFineInspection.TimeProfileDefectDetect profileDD = new TubeAlgorithms.nqFineInspection.TimeProfileDefectDetect();

		nqDistanceMonitoring distanceMonitoring = nqDistanceMonitoring.Instance;

		Font fontMeasurementZone = new Font("Microsoft Sans Serif", 11);
		Pen penMeasurementZone = new Pen(Brushes.Lime, 2);

		/// <summary>
		/// Read once from the system settings when the form is constructed; volatile makes writes
		/// from one thread visible to reads on other threads.
		/// </summary>
		volatile int interval_ms = GD.SystemSettings.InspectionInactiveOnTraversingMotorRunning_ms;

		int previousRegistrationX = -1;
		long previousTopLine = -1;

		/// <summary>
		/// Passed as the first argument of both overrun LogError calls. It is set false right after
		/// such a call and set true again once a later event finds the line difference back in
		/// range.
		/// </summary>
		bool showDataOverrunMessage = true;

		private bool NewInspectionZonesReady = true;
		private Color lanePenColor = Color.Red;
		private object lockBlobFilter = new object();
		private bool mUpdateDefectImage = true;
		private int DefectCounters_Location_Y = 20;
		private int WorkflowNetCounters_Location_Y = 60;
		private bool butLiveViewIsStartButton = true;
		private bool labelTopCorrectionRequested = true;

		private void _inv_StatisticFI_fiCollectedStatisticEvent(StatisticEntry[] entries)
		{
			// When the settings window does not allow timing updates, the statistics are dropped
			// without marshalling to the UI thread.
			if (settingsWindow.FITimingUpdateable)
			{
				// Re-posts the same call onto the UI thread and returns, so the text boxes are
				// only written from the form's thread; the other handlers here use the same
				// pattern.
				if (InvokeRequired)
				{
					MethInvoke(() =>
					{
						_inv_StatisticFI_fiCollectedStatisticEvent(entries);
					});
					return;
				}

				// The array is read by fixed position: 0 feeds the min/max sum boxes and 1–5 its
				// steps; 6 feeds the defect-detect sum and 7–11 its steps; 12–19 feed the details
				// control. Fewer than 20 entries throws IndexOutOfRangeException.
				FillTextBoxesWithStatisticEntry(entries[1],
					settingsWindow.tbxFiMMBlurTimeMin, settingsWindow.tbxFiMMBlurTimeAvg, settingsWindow.tbxFiMMBlurTimeMax);

				FillTextBoxesWithStatisticEntry(entries[2],
					settingsWindow.tbxFiMMSplitTimeMin, settingsWindow.tbxFiMMSplitTimeAvg, settingsWindow.tbxFiMMSplitTimeMax);

				FillTextBoxesWithStatisticEntry(entries[3],
					settingsWindow.tbxFiMMMinMaxTimeMin, settingsWindow.tbxFiMMMinMaxTimeAvg, settingsWindow.tbxFiMMMinMaxTimeMax);

				FillTextBoxesWithStatisticEntry(entries[4],
					settingsWindow.tbxFiMMErodeTimeMin, settingsWindow.tbxFiMMErodeTimeAvg, settingsWindow.tbxFiMMErodeTimeMax);

				FillTextBoxesWithStatisticEntry(entries[5],
					settingsWindow.tbxFiMMDilateTimeMin, settingsWindow.tbxFiMMDilateTimeAvg, settingsWindow.tbxFiMMDilateTimeMax);

				FillTextBoxesWithStatisticEntry(entries[0],
					settingsWindow.tbxFiMMSumTimeMin, settingsWindow.tbxFiMMSumTimeAvg, settingsWindow.tbxFiMMSumTimeMax);


				FillTextBoxesWithStatisticEntry(entries[7],
					settingsWindow.tbxFiDDCompareTimeMin, settingsWindow.tbxFiDDCompareTimeAvg, settingsWindow.tbxFiDDCompareTimeMax);

				FillTextBoxesWithStatisticEntry(entries[8],
					settingsWindow.tbxFiDDMorphTimeMin, settingsWindow.tbxFiDDMorphTimeAvg, settingsWindow.tbxFiDDMorphTimeMax);

				FillTextBoxesWithStatisticEntry(entries[9],
					settingsWindow.tbxFiDDLaneMaskTimeMin, settingsWindow.tbxFiDDLaneMaskTimeAvg, settingsWindow.tbxFiDDLaneMaskTimeMax);

				FillTextBoxesWithStatisticEntry(
					entries[10],
					settingsWindow.tbxFiDDBlobFilterTimeMin,
					settingsWindow.tbxFiDDBlobFilterTimeAvg,
					settingsWindow.tbxFiDDBlobFilterTimeMax);

				FillTextBoxesWithStatisticEntry(entries[11],
					settingsWindow.tbxFiDDErrorAssignTimeMin, settingsWindow.tbxFiDDErrorAssignTimeAvg, settingsWindow.tbxFiDDErrorAssignTimeMax);

				FillTextBoxesWithStatisticEntry(entries[6],
					settingsWindow.tbxFiDDSumTimeMin, settingsWindow.tbxFiDDSumTimeAvg, settingsWindow.tbxFiDDSumTimeMax);

				FillTextBoxesWithStatisticEntry(entries[12],
					settingsWindow.UCFITimingDetails1.tbxFiDetailsFilterTotalMin, settingsWindow.UCFITimingDetails1.tbxFiDetailsFilterTotalAvg, settingsWindow.UCFITimingDetails1.tbxFiDetailsFilterTotalMax);

				FillTextBoxesWithStatisticEntry(entries[13],
					settingsWindow.UCFITimingDetails1.tbxFiDetailsFilterPostProcessMin, settingsWindow.UCFITimingDetails1.tbxFiDetailsFilterPostProcessAvg, settingsWindow.UCFITimingDetails1.tbxFiDetailsFilterPostProcessMax);

				FillTextBoxesWithStatisticEntry(entries[14],
					settingsWindow.UCFITimingDetails1.tbxFiDetailsImageTotalMin, settingsWindow.UCFITimingDetails1.tbxFiDetailsImageTotalAvg, settingsWindow.UCFITimingDetails1.tbxFiDetailsImageTotalMax);

				FillTextBoxesWithStatisticEntry(entries[15],
					settingsWindow.UCFITimingDetails1.tbxFiDetailsImageBuildObjectsMapMin, settingsWindow.UCFITimingDetails1.tbxFiDetailsImageBuildObjectsMapAvg, settingsWindow.UCFITimingDetails1.tbxFiDetailsImageBuildObjectsMapMax);

				FillTextBoxesWithStatisticEntry(entries[16],
					settingsWindow.UCFITimingDetails1.tbxFiDetailsImageResetObjectsInfoMin, settingsWindow.UCFITimingDetails1.tbxFiDetailsImageResetObjectsInfoAvg, settingsWindow.UCFITimingDetails1.tbxFiDetailsImageResetObjectsInfoMax);

				FillTextBoxesWithStatisticEntry(entries[17],
					settingsWindow.UCFITimingDetails1.tbxFiDetailsImageCollectObjectsInfoMin, settingsWindow.UCFITimingDetails1.tbxFiDetailsImageCollectObjectsInfoAvg, settingsWindow.UCFITimingDetails1.tbxFiDetailsImageCollectObjectsInfoMax);

				FillTextBoxesWithStatisticEntry(entries[18],
					settingsWindow.UCFITimingDetails1.tbxFiDetailsImageProcessBlobsMin, settingsWindow.UCFITimingDetails1.tbxFiDetailsImageProcessBlobsAvg, settingsWindow.UCFITimingDetails1.tbxFiDetailsImageProcessBlobsMax);

				FillTextBoxesWithStatisticEntry(entries[19],
					settingsWindow.UCFITimingDetails1.tbxFiDetailsImageSortMin, settingsWindow.UCFITimingDetails1.tbxFiDetailsImageSortAvg, settingsWindow.UCFITimingDetails1.tbxFiDetailsImageSortMax);
			}
		}
		/// <summary>
		/// Converts each tick value to microseconds and shows one decimal place in the current
		/// culture, so an average of 12.36 µs is shown as "12.4".
		/// </summary>
		private void FillTextBoxesWithStatisticEntry(StatisticEntry Entry, TextBox tbxMin, TextBox tbxAvg, TextBox tbxMax)
		{
			double valMin = AuxiliaryFunctions.Convert.Time.FromTicksToMicroseconds(Entry.MinTime);
			double valAvg = AuxiliaryFunctions.Convert.Time.FromTicksToMicroseconds(Entry.AvgTime);
			double valMax = AuxiliaryFunctions.Convert.Time.FromTicksToMicroseconds(Entry.MaxTime);
			tbxMin.Text = valMin.ToString("0.0");
			tbxAvg.Text = valAvg.ToString("0.0");
			tbxMax.Text = valMax.ToString("0.0");
		}
		private nqUCDebug DebugOutput
		{
			get { return settingsWindow.UCDebug; }
		}
		/// <summary>
		/// True only when both the min/max buffers and the inspection-zone buffers are flagged
		/// ready.
		/// </summary>
		private bool MinMaxAndInspectionZonesBuffersReady
		{
			get { return minMaxBuffersReady && inspectionZonesBuffersReady; }
		}
		/// <summary>
		/// Lines accumulated but not yet processed; for example, 5000 accumulated and 4200
		/// processed give a lag of 800.
		/// </summary>
		public long LineLag
		{
			get { return totalAccumulatedLines - totalProcessedLines; }
		}

		/// <summary>
		/// Needs the pending request and both auto-matrix settings switched on. If either setting
		/// is off, the request stays pending but has no effect.
		/// </summary>
		private bool DoLabelTopCorrection
		{
			get { return labelTopCorrectionRequested && GD.SystemSettings.ZoneProcessingConfiguration.AutoMatrixDetectionSettings.Enabled && GD.SystemSettings.ZoneProcessingConfiguration.AutoMatrixDetectionSettings.LabelTopCorrectionEnabled; }
		}

		private bool DoLaneDetection
		{
			// A pending label-top shift also triggers lane detection, even without an explicit
			// lane-detection request.
			get { return (laneDetectionRequested || pendingLabelTopShift) && GD.SystemSettings.ZoneProcessingConfiguration.AutoMatrixDetectionSettings.Enabled && GD.SystemSettings.ZoneProcessingConfiguration.AutoMatrixDetectionSettings.LaneDetectionEnabled; }
		}

		private bool TakeNewReference
		{
			get { return takeNewReference; }
			// Setting true also marks the production reference image as absent. Setting false
			// leaves that flag as it is.
			set
			{
				takeNewReference = value;
				if (value)
					GD.Production.ReferenceImagePresent = false;
			}
		}
		private object takeNewReferenceImageSequenceLockObject = new object();
		private string SpeedStobeString = String.Empty;
		/// <summary>
		/// Four start and four end positions, all starting at long.MinValue.
		/// </summary>
		long[] stripeCorrectionAreaStart = { long.MinValue, long.MinValue, long.MinValue, long.MinValue };
		long[] stripeCorrectionAreaEnd = { long.MinValue, long.MinValue, long.MinValue, long.MinValue };

		/// <summary>
		/// Fifteen seconds in Stopwatch ticks; with a 10,000,000 Hz frequency this is 150,000,000
		/// ticks.
		/// </summary>
		private readonly long longSpeedMesurementIntervalInTicks = Stopwatch.Frequency * 15L;

		/// <summary>
		/// Both queues take their capacity from MaximumNumberOfRepeatsPerRoll as read when the form
		/// is constructed, so later changes to that setting do not resize them.
		/// </summary>
		TubeSystem.Workflow.nqWorkflowSignalQueue WorkflowFinalStopQueue = new TubeSystem.Workflow.nqWorkflowSignalQueue(GD.SystemSettings.MaximumNumberOfRepeatsPerRoll);
		TubeSystem.Workflow.nqWorkflowSignalQueue WorkflowDefectSignalQueue = new TubeSystem.Workflow.nqWorkflowSignalQueue(GD.SystemSettings.MaximumNumberOfRepeatsPerRoll);

		private int lastDefectSelectedDefectStorageIndex = -1;
		private int lastDefectSelectedEventStorageIndex = -1;

		private void _inv_Statistic_NewDataProcessedEvt(int aAcquiredLines,
					int aProcessedLines, int aMaxPendingLines)
		{
			if (InvokeRequired)
			{
				MethInvoke(() =>
				{
					_inv_Statistic_NewDataProcessedEvt(aAcquiredLines,
					aProcessedLines, aMaxPendingLines);
				});
				return;
			}

			// With 12000 acquired, 2000 processed and a maximum of 8000, the difference of 10000
			// logs one error and disarms the flag. A later event with a difference of 3000 re-arms
			// it.
			int linesInBuffer = aAcquiredLines - aProcessedLines;
			if ((linesInBuffer < 0)
				|| (linesInBuffer >= aMaxPendingLines))
			{
				TubeLog.nqLog.LogError(showDataOverrunMessage,
				"New data: Difference between accumulated and processed lines " +
				"grows to {0} and becomes greater than the maximum value of {1}",
				linesInBuffer, aMaxPendingLines);
				showDataOverrunMessage = false;
				return;
			}

			showDataOverrunMessage = true;
		}

		private void _inv_Statistic_NewDataOverrunEvt(long aAcquiredLines,
			long aProcessedLines, long aMaxPendingLinesWarn,
			long aMaxPendingLinesCritical, long aMaxPendingLinesMessage)
		{
			if (InvokeRequired)
			{
				GD.MethInvoke(this, () =>
				{
					_inv_Statistic_NewDataOverrunEvt(aAcquiredLines,
					aProcessedLines, aMaxPendingLinesWarn,
					aMaxPendingLinesCritical, aMaxPendingLinesMessage);
				});
				return;
			}

			// Thresholds are checked from most to least severe. Example: warn 2000, critical 5000,
			// message 8000 and a difference of 6000 turn the LED red, do not log, and re-arm the
			// flag.
			long linesInBuffer = aAcquiredLines - aProcessedLines;
			if ((linesInBuffer < 0)
				|| (linesInBuffer >= aMaxPendingLinesCritical))
			{
				// Both LED colours also set LEDSet. Below the warning threshold the LED is left
				// unchanged here; only _inv_Statistic_ResetStatusLedEvent turns it green again.
				pbxSyncLED.Image = TubeScan.Properties.Resources.LED_red;
				GD.Production.LEDSet = true;
			}
			else if ((linesInBuffer < 0)
				|| (linesInBuffer >= aMaxPendingLinesWarn))
			{
				pbxSyncLED.Image = TubeScan.Properties.Resources.LED_gray;
				GD.Production.LEDSet = true;
			}

			// This fixed limit is independent of the three parameters; a long difference of 104858
			// or more deactivates inspection.
			if ((linesInBuffer < 0)
				|| (linesInBuffer >= 104857.6))
			{
				// Lines haven't been processed fast enough, defect detection is disabled.
				DeactivateInspection(false, false);
			}

			if ((linesInBuffer < 0)
					|| (linesInBuffer >= aMaxPendingLinesMessage))
			{
				// The number of queued concurrent tasks is added to the message to show the
				// backlog at the time of the overrun.
				int concurrentTasksCount = SequentialTasks.ConcurrentTasks.Count;

				TubeLog.nqLog.LogError(showDataOverrunMessage,
				"Data overrun: Difference between accumulated and processed lines " +
				"grows to {0} and becomes greater than the maximum value of {1}\r\n" +
				"Messages in queue: {2}",
				linesInBuffer, aMaxPendingLinesMessage, concurrentTasksCount);
				showDataOverrunMessage = false;
				return;
			}

			showDataOverrunMessage = true;
		}

		private void _inv_Statistic_ResetStatusLedEvent()
		{
			if (InvokeRequired)
			{
				MethInvoke(() =>
				{
					_inv_Statistic_ResetStatusLedEvent();
				});
				return;
			}

			// Restores the green LED and clears LEDSet, undoing what the overrun handler set.
			pbxSyncLED.Image = TubeScan.Properties.Resources.LED_green;
			GD.Production.LEDSet = false;
		}

		private void _inv_SetControlPanelEnabledState(bool enabled)
		{
			if (InvokeRequired)
			{
				MethInvoke(() =>
				{
					_inv_SetControlPanelEnabledState(enabled);
				});
				return;
			}

			// Enables or disables the whole main control panel, together with every control inside
			// it.
			pnlMainControl.Enabled = enabled;
		}

		private Color frmBackColor = Color.FromArgb(172, 177, 181);

		private void SaveJob()
		{
			// The name comes from the on-screen keyboard and has unsafe file-name characters
			// replaced with '_'. An empty or whitespace-only result saves nothing.
			string jobName = nqTextKeyboard.GetStringFromTextKeyboard(null, null);
			jobName = nqFile.MakeSafeFileName(jobName, '_');
			if (!String.IsNullOrWhiteSpace(jobName))
			{
				// The job is saved before the current job name is set and the event is raised, so
				// listeners see the new name only after the files exist.
				GD.SaveJob(jobName);
				GD.Production.CurrentlyLoadedJobName = jobName;
				GD.SystemProvider.RaiseJobSaved(jobName);
			}
		}

		private void SystemProvider_LoadNewJob()
		{
			// Remembered so that the finished event can report whether the stripe camera was
			// running before the reset.
			stripeCameraWasRunning = GD.Vision.IsSCRunning;
			
			TubeLog.nqLog.LogInfo("All threads will be terminated before new job is loaded.");

			if (jobManagementWindow != null)
				jobManagementWindow.Close();

			// Shown without blocking; CloseJobLoadMessageForm closes it at the end of
			// _OnLoadNewJob.
			JobLoadMessageForm = nqTopMostMessageBox
					.ShowAsync(TubeResources.UserMessages.JOB_LOAD_IN_PROGRESS, TubeResources.UserMessages.JOB_LOAD_TITLE);

			var mainThreadContinuationContext = SynchronizationContext.Current;

			// ResetSystemThreadBody runs on the reset thread, and Continuation_OnLoadNewJob is
			// called when that thread stops.
			nqSystemResetThreadFactory.Instance
				.CreateThread(
					new nqThreadBody(ResetSystemThreadBody),
					new nqThreadStop(Continuation_OnLoadNewJob)
				)
				.Start();

		}

		private void Continuation_OnLoadNewJob(int aThreadId)
		{
			// Posts _OnLoadNewJob through the calling thread's synchronization context instead of
			// calling it directly; _OnLoadNewJob then switches to the form's thread if needed.
			SynchronizationContext.Current.Post((object state) => { _OnLoadNewJob(); }, null);
		}

		private void _OnLoadNewJob()
		{
			if (this.InvokeRequired) {
				// Uses a blocking Invoke, so the caller waits until the job load has finished on
				// the UI thread.
				this.Invoke(new Action(()=> { _OnLoadNewJob(); }));
				return;
			}
			TubeLog.nqLog.LogInfo("All threads are successully terminated.");

			string newJobPath;
			// The job name is read from production state, so it must be set before the load is
			// requested; the job folder is the jobs path joined with that name.
			string jobName = GD.Production.CurrentlyLoadedJobName;
			newJobPath = Path.Combine(nqDirectory.pathJobs, jobName);
			string referenceFilename = Path.Combine(newJobPath, nqFile.ReferenceFileName);

			bool safemode = false;
			GD.ReInitFromDirectory(newJobPath, safemode, true, pictureBox_ReferenceImage.Width, false);
			if (safemode)
			{
				GD.Production.CurrentlyLoadedJobName = jobName;
			}
			else
			{
				// The repeat counters, reference counter, report history and waste control are
				// reset so the new job starts from zero.
				GD.Production.NumberOfRepeatsSinceLastProgramReset = 0;
				GD.Production.RepeatNumberOfReferenceImageSinceLastProgramReset = 0;
				GD.TCProduction.NumberOfReferenceImagesTakenSinceLastProgramReset = 0;
				GD.Production.SuppressLiveImageView = false;
				GD.ManagedMemory.ClearReportHistory();
				GD.Production.WasteOperationControl.Reset();
			}

			// A dynamic roll map window that exists is destroyed when the new job does not run a
			// dynamic roll map.
			if (!GD.Production.RunDynamicRollMap && IsDynamicRollMap)
			{
				DestroyDynamicRollMapWindow();
			}

			InitializeAfterGDLoad(safemode);

			// The reference image, zone map and finished event only follow when the camera
			// initialized correctly. The settings reload and closing the message happen either
			// way.
			if (GD.Production.CameraInitializedOK)
			{
				Bitmap referenceBitmap = new Bitmap(referenceFilename);
				// The bitmap is read with a negative offset of the invisible extra lines. Rows in
				// use = (height − 2 × extra) ÷ repeats; for example, (2200 − 200) ÷ 2 = 1000.
				GD.Memory.mReference.FromBitmap(referenceBitmap, -GD.Production.NumberOfInvisibleExtraLinesBeforeAndAfterRepeat);
				GD.Memory.mReference.RowsInUse = (referenceBitmap.Height - 2 * GD.Production.NumberOfInvisibleExtraLinesBeforeAndAfterRepeat)
						/ GD.SystemSettings.RepeatsInReferenceImage;
				referenceBitmap.Dispose();
				// The zone map is loaded from the job folder and saved again, then automatic
				// matrix detection runs on it before the reference is marked present.
				GD.Production.ZoneProcessing.ZonePixelMapFromFile(newJobPath);
				GD.SaveZonePixelMap();
				RunCompleteAutoMatrixDetection();
				veryFirstReferenceImageHasBeenTaken = true;
				GD.Production.ReferenceImagePresent = true;
				// Requests new reference templates before ShowNewReference, and raises the
				// finished event last with the camera state saved earlier.
				createNewReferenceTemplateImages = true;
				ShowNewReference();
				GD.SystemProvider.RaiseLoadNewJobFinishedEvent(stripeCameraWasRunning);
			}

			if(settingsWindow != null)
				settingsWindow.ReloadData(true, true);

			CloseJobLoadMessageForm();
		}

		private void CloseJobLoadMessageForm()
		{
			if (JobLoadMessageForm != null)
			{
				// Closes the form on its own thread and clears the field, so a second call does
				// nothing.
				if (JobLoadMessageForm.InvokeRequired)
				{
					JobLoadMessageForm.Invoke(new Action(()=> { CloseJobLoadMessageForm(); }));
					return;
				}
				JobLoadMessageForm.Close();
				JobLoadMessageForm = null;
			}
		}

		#region Simulation for Engineering
		private void OnBeforeLoadSimulationJob()
		{
			// The live-view button is disabled before the threads stop, so no live view can start
			// during the simulation load.
			butLiveView.Enabled = false;
			TerminateSystemThreads();
		}

		private bool OnLoadSimulationJob(string aJobName)
		{
			// Returns false without changes when the simulation job folder is missing.
			string jobPath = Path.Combine(nqDirectory.pathInputSim, aJobName);
			if (!Directory.Exists(jobPath))
				return false;

			string paramsFileName = Path.Combine(jobPath, nqFile.DefinitionUserSettingsFileName);
			string referenceFileName = Path.Combine(jobPath, nqFile.ReferenceFileName);
			string inputSimPattern = Path.Combine(jobPath, nqFile.InputSimulationStreamFileNamePattern);

			// Settings and lane buttons are refreshed only if the user-settings file exists;
			// otherwise the current settings stay in effect.
			if (File.Exists(paramsFileName))
			{
				GD.ReInitFromDirectory(jobPath, false, true, pictureBox_ReferenceImage.Width, false);
				Update_LengthUnit_butSetRepeatLength_Text();
				butSetNoOfLanes.Text = System.Convert.ToString(GD.Settings.NumberOfLanes);
				butImagesPerLane.Text = System.Convert.ToString(GD.Settings.ImagesPerLane);
				RefreshLaneDividers(true);
			}

			// check input files
			bool allFilesGood = true;
			// Checks one input stream per expected stripe camera by putting the index into the
			// file pattern. It stops at the first missing file, so only one message is shown.
			for (int i = 0; (i < GD.Settings.NumberOfStripeCamerasExpected) && allFilesGood; ++i)
			{
				string inputSimFilename = string.Format(inputSimPattern, i);
				if (!File.Exists(inputSimFilename))
				{
					nqMessageBox.Show(
						$"Simulation file\r\n" +
						$"{inputSimFilename}\r\n" +
						$"does not exist.\r\n" +
						$"Simulation not loaded.",
						nqMessageBox.nqMessageBoxButtons.OK);
					allFilesGood = false;
				}
			}
			if (!allFilesGood)
				return false;

			GD.StartParams.InputSimulationStreamFileNamePattern = inputSimPattern;
			GD.StartParams.InputSimulationDelayMS = 20;

			// The processing, dynamic roll map and snapshot threads start before the camera
			// thread, which begins producing data last.
			CreateAndStartDataProcessingThread();
			CreateAndStartDynamicRollMapProcessingThread(null);
			CreateAndStartSnapshotRecordingThread();

			CreateCameraThreadClassObject().StartCameraThread();
			return true;
		}
		#endregion

		[System.Security.Permissions.PermissionSet(System.Security.Permissions.SecurityAction.Demand, Name = "FullTrust")]
		protected override bool ProcessDialogKey(Keys keyData)
		{
			// Every dialog key raises KeyDown and goes through CheckKey before the normal handling
			// by the base class.
			this.OnKeyDown(new KeyEventArgs(keyData));

			CheckKey(keyData);

			return base.ProcessDialogKey(keyData);
		}

		protected override void WndProc(ref Message m)
		{
			// This custom close message is always consumed. Power-down and shutdown are flagged
			// and closing runs only when both parameters match the expected values.
			if (m.Msg == WM_MY_TUBESCANCLOSE)
			{
				if (m.WParam.ToInt32() == 0xAA00)
				{
					if (m.LParam.ToInt32() == 0xCCEE)
					{
						PowerLineDown = true;
						ShouldShutdownSystem = true;
						this.TubeScanMain_FormClosing(this, new FormClosingEventArgs(CloseReason.ApplicationExitCall, false));
					}
				}
				return;
			}

			if (m.Msg == WM_QUERYENDSESSION)
			{
				// Runs the closing handler, then returns a nonzero result, which tells Windows
				// that the session may end.
				this.TubeScanMain_FormClosing(this, new FormClosingEventArgs(CloseReason.WindowsShutDown, false));
				m.Result = new IntPtr(1);
				return;
			}

			base.WndProc(ref m);
		}

		/// <summary>
		/// Samples total CPU time across all processors; it is created together with the form.
		/// </summary>
		private PerformanceCounter performanceCounterCpuUsage = new PerformanceCounter("Processor", "% Processor Time", "_Total");

		public TubeScanMain()
		{
			InitializeComponent();
			// The overlay gets a blank bitmap the size of its picture box to draw on.
			pictureBox_ReferenceImageOverlay.Image = new Bitmap(
				pictureBox_ReferenceImageOverlay.Width, pictureBox_ReferenceImageOverlay.Height);
			GenerateLaneSizeButtons();
			GenerateDefectCountButtons();
			// Workflow net-counter buttons are only created when the license flag is set.
			if (TubeBase.tsProductionLicense.IsQLinkPress)
				GenerateWorkflowNetCountersButtons();

			this.Controls.Add(panel_RepeatZone);
			this.Controls.Add(panel_LaneButtonsExtended);

			mInspectionResults = new int[4, 32];
			mImageLineDefectDetected = new bool[4];
			mLaneResults = new uint[32];
			mLaneResultMasks = new uint[32];
			int n = Enum.GetValues(typeof(TubeContracts.Enums.HRDefectInspectionMode)).GetLength(0);
			// One native buffer slot is created for each value that Enum.GetValues returns for
			// HRDefectInspectionMode.
			mInspectionZonesByte = new Native.ExclusiveNativeBuffer[n];
		}
		/// <summary>
		/// Sets the size of the form to the size of the primary monitor
		/// </summary>
		public static void SetPrimaryMonitorFormSize(System.Windows.Forms.Form form)
		{
			form.Size = nqPresentation.PrimaryMonitorRectangle.Size;
		}
		
		public void AfterTraversingCameraControlWindowHide()
		{
			// The traversing-camera window is hidden only when there is no second monitor; with
			// two monitors it stays visible.
			if (!TubeBase.nqPresentation.SecondMonitorAvailable) {
				traversingCameraWindowWPF.Visibility = System.Windows.Visibility.Hidden;
			}
			
			this.BringToFront();
			
			if (settingsWindow == null) {
				return;
			}
			// The settings window is brought forward after the main form so that it stays on top
			// when visible.
			if (settingsWindow.Visible) {
				settingsWindow.BringToFront();
			}
		}

		private void TubeScanMain_Load(object sender, EventArgs e)
		{
			GD.ReInitFromDirectory(nqDirectory.pathRenlatixConfig, true, false, pictureBox_ReferenceImage.Width, false);
			StateManager<ProductionState, IProductionState>.Instance.StateChanged += ProductionStateManager_StateChanged;

			DateTime now = DateTime.UtcNow;
			// Inserts the UTC time as "_yyyyMMdd_HHmmss" before ".txt", so each start writes to
			// its own activity log.
			nqFile.ActivityLogFileName = nqFile.ActivityLogFileName.Replace(".txt",
				"_" + now.ToString("yyyyMMdd") + "_" + now.ToString("HHmmss") + ".txt");

			exitWindow.EventExitProgram += exitWindow_EventExitProgram;

			// Runs after the configuration reload and before ddi is taken from
			// DefectsDataInstance, so the defect data reflects the loaded configuration.
			InitializeAfterGDLoad(true);
			ddi = DefectsDataInstance;

			// Lets these WPF windows, shown without blocking from WinForms, receive keyboard
			// input.
			System.Windows.Forms.Integration.ElementHost.EnableModelessKeyboardInterop(liveAverageWindowWPF);
			System.Windows.Forms.Integration.ElementHost.EnableModelessKeyboardInterop(defectWindowWPF);

			label_CurrentlyLoadedJobName.Text = TubeResources.UserMessages.NO_JOB;

			if (GD.StartParams.UseSimulationMenu)
				ShowSimulationMenu();

			GD.SystemProvider.BeforeDialogShownEvent += SystemProvider_BeforeDialogShownEvent;
			GD.SystemProvider.AfterDialogClosedEvent += SystemProvider_AfterDialogClosedEvent;
			GD.SystemProvider.LoadNewJobEvent += SystemProvider_LoadNewJob;
			GD.SystemProvider.LoadNewJobFinishedEvent += SystemProvider_LoadNewJobFinished;
			GD.SystemProvider.MeasurementZoneSettingsChangedEvent += SystemProvider_MeasurementZoneSettingsChangedEvent;
			GD.SystemProvider.CreateNewDistanceMonitoringResultFile += SystemProvider_CreateNewDistanceMonitoringResultFile;
			GD.SystemProvider.RefreshReferenceImageEvent += SystemProvider_RefreshReferenceImageEvent;
			GD.SystemProvider.RepeatLengthChangedEvent += OnRepeatLengthChanged;
			GD.SystemProvider.TargetPositionChanged += OnTargetPositionChanged;
			GD.SystemProvider.RequestProductionStateChangeEvent += OnProductionStateChangeRequest;
			GD.SystemProvider.DefectQueueSwitched += SystemProvider_DefectQueueSwitched;
			GD.SystemProvider.ShowDefectQueueChanged += SystemProvider_ShowDefectQueueChanged;
			GD.SystemProvider.RequestStrobeWindowUpdateEvent += SystemProvider_RequestStrobeWindowUpdateEvent;
			GD.Debug.EmergencySaveImages += Debug_EmergencySaveImages;
			GD.Debug.EmergencyGenerateDefects += Debug_EmergencyGenerateDefects;
			GD.Production.MachineStoppedStateChanged += Production_MachineStoppedStateChanged;

			// Every modal-display hook in the control, log, exception and window helpers goes
			// through the same window manager.
			TubeControls.HelperMethods.ShowModalHandler = nqWindowManager.Instance.ShowModal;
			TubeLog.nqShowMessage.ShowModalHandler = nqWindowManager.Instance.ShowModal;
			nqExceptionBox.ShowModalHandler = nqWindowManager.Instance.ShowModal;
			TubeControls.WindowHelper.ShowModalFormHandler = nqWindowManager.Instance.ShowModal;
			TubeControls.WindowHelper.ShowModalCommonDialogHandler = nqWindowManager.Instance.ShowModal;

			RegisterGenericMouseDownHandler(this.Controls);
			SetPrimaryMonitorFormSize(this);
			button_VisualSettings.Visible = tsProductionLicense.IsMultiMonitorSupportEnabled;

			if (GD.SystemSettings.TraversingCameraExpected || GD.StartParams.TcGuiSimulation)
			{
				var traversingCamera = mEyeThreadClassObject.TraversingCamera;
			}

			// With a traversing camera or GUI simulation, the repeat counter is reset before live
			// view starts, with the simulation flag passed through.
			if (GD.SystemSettings.TraversingCameraExpected || GD.StartParams.TcGuiSimulation)
			{
				GD.Production.NumberOfRepeatsSinceLastMachineStart = 0;
				StartLiveView(GD.StartParams.UseSimulation);
			}

			// Created last, with a callback that reports registration-zone moves made in the zoom
			// window.
			registrationZoneZoomTool = new RegistrationZoneZoomTool(GD.SystemSettings.RegistrationZoneZoomToolSettings, OnRegistrationZoneLocationChangedByZoomWindow);
		}
    }
}

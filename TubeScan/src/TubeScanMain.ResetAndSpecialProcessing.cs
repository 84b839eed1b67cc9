/*
 * Keeps the frame-grabber memory sized for the current camera setup and keeps per-camera data
 * aligned when two stripe camera IDs are swapped. Resets line counters and issues a new roll
 * ticket, and puts the machine in its stopped state when speed falls to zero. processNewStripes is
 * the main loop: it adds newly acquired lines to accumulatedLines, then cuts repeat-sized
 * snapshots from the striped ring buffer starting at nextUsedLine, inspects them, records defects
 * and waste, and queues defect and final-stop signals. Each pass moves nextUsedLine to the next
 * repeat and subtracts the lines it used, until too few lines remain. ResetSystemProperties puts
 * these counters back to their start values. The special-processing methods rebuild one queued
 * repeat for display and switch the live-image suppression flag on and off.
 */
using AuxiliaryFunctions;
using AuxiliaryFunctions.Convert;
using Native;
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows.Forms;
using TubeBase;
using TubeHardware;
using TubeLog;
using TubeRollHistory;
using TubeSpeedAlgorithms;
using TubeSystem;
using TubeSystem.Workflow;

namespace TubeScan
{
    public partial class TubeScanMain : Form, nqIHardwareInfo
    {
		// This routine is called from the uEye frame grabber thread to reinit the framegrabber with new resolution.
		void uEyeThread_ReinitMainMemory(int aRequiredWidth, int aRequiredHeight, int aNumberOfStripeCamerasExpected, int aStripeWidthPerCamera, int aCameraSensorHeightOfStripeCameras, int maxDistanceBetweenTraversingCameraImages_StripeCameraLines, int traversingCameraImagesLength, int traversingCameraImageWidth, int traversingCameraImageHeight)
		{
			// Memory is rebuilt only if it is missing, if any stripe dimension is smaller than
			// required, or if any traversing camera dimension differs at all. A larger existing
			// buffer is kept: a current width of 4096 with 2048 required counts as good. A
			// traversing image length of 100 against a required 120 forces a rebuild, and so does
			// 140 against 120.
			bool lNoGood =
				null == GD.Memory ||
				GD.Memory.CurrentWidth < aRequiredWidth ||
				GD.Memory.CurrentHeight < aRequiredHeight ||
				GD.Memory.CurrentNumberOfCameras < aNumberOfStripeCamerasExpected ||
				GD.Memory.CurrentStripeWidthPerCamera < aStripeWidthPerCamera ||
				GD.Memory.CurrentCameraSensorHeightOfStripeCameras < aCameraSensorHeightOfStripeCameras ||
				GD.Memory.CurrentMaxDistanceBetweenTraversingCameraImages_StripeCameraLines < maxDistanceBetweenTraversingCameraImages_StripeCameraLines ||
				GD.Memory.CurrentTraversingCameraImagesLength != traversingCameraImagesLength ||
				GD.Memory.CurrentTraversingCameraImageWidth != traversingCameraImageWidth ||
				GD.Memory.CurrentTraversingCameraImageHeight != traversingCameraImageHeight;

			// The old memory is disposed before the replacement is allocated, so the two sets of
			// buffers are never held at the same time.
			if (lNoGood && null != GD.Memory)
			{
				Termination.SafeDispose(ref GD.Memory);
			}

			if (lNoGood)
			{
				// The new memory is sized to exactly the requested values, so a later request that
				// is equal or smaller in the stripe dimensions reuses it.
				GD.Memory = new tsMemory(aRequiredWidth, aRequiredHeight,
					aNumberOfStripeCamerasExpected, aStripeWidthPerCamera, aCameraSensorHeightOfStripeCameras,
					maxDistanceBetweenTraversingCameraImages_StripeCameraLines,
					traversingCameraImagesLength, traversingCameraImageWidth, traversingCameraImageHeight);
			}
		}

		/// <summary>
		/// Per-camera data is stored by camera index, so every per-camera collection is swapped
		/// here to keep each camera's gains, offsets and white balance with that camera. After the
		/// swap, the master camera's initial I2C instructions and the physical stripe height are
		/// sent again.
		/// </summary>
		void CameraIDsSwappedEventHandler(int cameraID1, int cameraID2)
		{
			// The stripe camera list is swapped only when the thread object exists; the
			// null-conditional calls below also skip their I2C sends in that case.
			if (null != mEyeThreadClassObject)
			{
				mEyeThreadClassObject.StripeCameras.SwapElements(cameraID1, cameraID2);
			}

			GD.SystemSettings.CameraMasterGains.SwapElements(cameraID1, cameraID2);
			GD.SystemSettings.CameraGainBoosts.SwapElements(cameraID1, cameraID2);
			GD.Settings.StripeOffsets.SwapElements(cameraID1, cameraID2);
			GD.Memory.WhiteBalanceBuffer.SwapElements(cameraID1, cameraID2);
			GD.Memory.WhiteBalanceShadowBuffer.SwapElements(cameraID1, cameraID2);
			GD.Production.UseWhiteBalanceShadowBuffer.SwapElements(cameraID1, cameraID2);

			mEyeThreadClassObject?.MasterCamera.I2C.SendMasterInitialI2CInstructions(GetFlashDurationIndex_5M240(), GD.Settings.InvertEncoderDirection,
				GD.SystemSettings.HardwareDefinition.HasFpgaType5M570);

			// Special modes go to the traversing camera only when the system settings expect one.
			if (GD.SystemSettings.TraversingCameraExpected)
			{
				mEyeThreadClassObject?.SendSpecialModes(GD.Settings.TraversingCamera_IsHardwareFullResolutionMode);
			}
			GD.Vision.MasterCamera.I2C.SendPhysicalStripeHeight(GD.Settings.StripeCamera_EncoderStripeHeightWithOffset_pulses);

			// The global trigger disable IO is reset only while the stripe cameras are meant to be
			// stopped.
			if ((null != mEyeThreadClassObject) && (mEyeThreadClassObject.DesiredStripeCameraState == uEyeThreadClass.State.Stopped))
			{
				mEyeThreadClassObject.MasterCamera.I2C.ResetGlobalTriggerDisableIO();
			}
		}

		#region Reset

		/// <summary>
		/// The GUI timer is stopped and TerminateSystemThreads is called before any counters are
		/// cleared, and the defect file is closed before a new roll ticket is issued. The new roll
		/// therefore starts with a closed file and zeroed line positions.
		/// </summary>
		private void ResetSystem()
		{
			GuiUpdateTimer.Stop();

			TerminateSystemThreads();
			CloseDefectStorageFileWrite();

			GD.Production.GenerateNewRollTicket();

			ResetSystemProperties();
		}

		private void ResetSystemProperties()
		{
			accumulatedLines = 0;
			nextUsedLine = 0;

			veryFirstReferenceImageHasBeenTaken = false;

			currentTopLineAfterRegistration = 0;
			indexOfCurrentRepeatInLiveView = 0;
			topLineToDisplayFrom = 0;

			previousRegistrationX = -1;
			previousTopLine = -1;

			// The first reference image flag is cleared above, and listeners are told to drop any
			// reference image sequence, so a new reference has to be taken after the reset.
			GD.SystemProvider.RaiseDiscardReferenceImageSequenceEvent();
		}

		/// <summary>
		/// Thread entry for a reset. RuntimeWrappedException derives from Exception, so it is
		/// caught first; both handlers then log the exception and report it the same way.
		/// </summary>
		private void ResetSystemThreadBody(int aThreadId)
		{
			// The id is copied into a local so the posted lambda captures that value.
			int threadID = aThreadId;
			try
			{
				ResetSystem();
			}
			catch (RuntimeWrappedException ex)
			{
				nqLog.LogException(ex);
				// The thread name is read here, on the failing thread, because
				// Thread.CurrentThread inside the posted callback would be the thread of the
				// synchronization context.
				string threadName = Thread.CurrentThread.Name;
				// The exception is logged first, then reported through the synchronization
				// context the thread was made with.
				SynchronizationContext.Current.Post(obj =>
				{
					nqExceptionHandler.HandleExceptionWithID(threadName, ex, threadID);
				}, null);
			}
			catch (Exception ex)
			{
				nqLog.LogException(ex);
				string threadName = Thread.CurrentThread.Name;
				SynchronizationContext.Current.Post(obj =>
				{
					nqExceptionHandler.HandleExceptionWithID(threadName, ex, threadID);
				}, null);
			}
		}

		#endregion

		#region Machine Speed Handling

		/// <summary>
		/// In both branches the machine is marked stopped, a TimeOutTask is queued and the average
		/// speed statistic is reset. Only real hardware also clears the defect, final-stop and
		/// slow-down outputs and sets the repeat counter.
		/// </summary>
		private void NotifyMachineZeroSpeed()
		{
			if (!GD.StartParams.UseSimulation)
			{
				mEyeThreadClassObject.MasterCamera.I2C.ResetDefectIO(false);
				mEyeThreadClassObject.MasterCamera.I2C.ResetFinalStopIO(false);
				GD.Production.I2C_ResetSlowDownIO(false);

				// The reset calls above all pass false; RefreshIO is called once after them.
				mEyeThreadClassObject.MasterCamera.I2C.RefreshIO(false);

				GD.Production.MachineStopped = true;

				// The line lag is turned into whole repeats, rounded down. With a LineLag of 2500
				// and a corrected repeat height of 1000, Math.Floor(2.5) gives 2, so the repeat
				// count since the last start becomes -2. The count then reaches 0 only after the
				// lagging repeats have been passed.
				var lLabelLag = (int)Math.Floor((double)GD.Statistic.LineLag / GD.Settings.CameraRepeatHeightCorrected_lines);
				GD.Production.NumberOfRepeatsSinceLastMachineStart = -lLabelLag;

				SequentialTasks.ConcurrentTasks.Add(new TimeOutTask());
				GD.Statistic.ResetAverageMachineSpeedStatistic();
			}
			else
			{
				GD.Production.MachineStopped = true;

				SequentialTasks.ConcurrentTasks.Add(new TimeOutTask());
				GD.Statistic.ResetAverageMachineSpeedStatistic();
			}
		}

		#endregion

		#region Main Processing

		/// <summary>
		/// True only when no repeat overflow has occurred, CameraRepeatY is 0, a reference image
		/// exists, and coarse or fine inspection is switched on.
		/// </summary>
		private bool CurrentInspectionEnabledStatus
		{
			get { return !repeatOverflowReached && GD.Production.CameraRepeatY == 0
				&& GD.Production.ReferenceImagePresent && (GD.Production.RunCoarseInspection || GD.Production.RunFineInspection); }
		}

		/// <summary>
		/// Called with each new batch of stripes. Element 0 of each array is camera 0 and element 1
		/// is camera 1. Only camera 0's acquired count moves accumulatedLines. The loop stops when
		/// processing is paused, when too few lines remain, or when the repeat counters overflow.
		/// </summary>
		void processNewStripes(int[] aAcquiredLines, nqBlobFilter[] aBlobFilters, long[] aAccumulatedLines, int aMaxStripeCorrectionLines, int[] aStripeCorrection, bool aEmergencyError)
		{
			PdfRollDefectHistory lRollDefectHistory = GD.Production.ActiveRollDefectHistory;

			if (aStripeCorrection[0] > 0)
			{
				stripeCorrectionAreaStart[0] = aAccumulatedLines[0] - aAcquiredLines[0] - aStripeCorrection[0];
				stripeCorrectionAreaEnd[0] = aAccumulatedLines[0] - aAcquiredLines[0] + aStripeCorrection[0];
				// A single emergency flag is shared by both cameras, so when both report a
				// correction, camera 1's value is the one kept.
				emergencyErrorDuringStripeCorrection = aEmergencyError;
				nqLog.LogInfo("Cam 0: Locked area for inspection: {0}...{1}. stripeCorrection={2}, emergencyError={3}", stripeCorrectionAreaStart[0], stripeCorrectionAreaEnd[0], aStripeCorrection[0], aEmergencyError);
			}
			if (aStripeCorrection[1] > 0)
			{
				stripeCorrectionAreaStart[1] = aAccumulatedLines[1] - aAcquiredLines[1] - aStripeCorrection[1];
				stripeCorrectionAreaEnd[1] = aAccumulatedLines[1] - aAcquiredLines[1] + aStripeCorrection[1];
				emergencyErrorDuringStripeCorrection = aEmergencyError;
				nqLog.LogInfo("Cam 1: Locked area for inspection: {0}...{1}. stripeCorrection={2}, emergencyError={3}", stripeCorrectionAreaStart[1], stripeCorrectionAreaEnd[1], aStripeCorrection[1], aEmergencyError);
			}

			accumulatedLines += aAcquiredLines[0];
			totalAccumulatedLines += aAcquiredLines[0];

			int lNumberOfRepeatsProcessed = 0;

			// A reserve of lines is kept unprocessed. With 2 repeats in the reference image, a
			// repeat height of 1000, 10 extra lines, CameraRepeatY 0 and the margin of 25, the
			// threshold is 2 × 1020 + 0 + 25 = 2065. The loop runs only while accumulatedLines is
			// above 2065.
			while (!GD.Production.NormalDataProcessingPaused
				&& accumulatedLines > GD.SystemSettings.RepeatsInReferenceImage 
				                      *(GD.Settings.CameraRepeatHeightCorrected_lines + 2 * GD.Production.NumberOfVisibleExtraLinesBeforeAndAfterRepeat) 
				                      + GD.Production.CameraRepeatY + 25)
			{
				// The repeat number is captured before the counters are incremented further down.
				// The defect entry, the measurement position and the track event all use this
				// value.
				int lCurrentRepeatNumber = lRollDefectHistory.RepeatCounterTotal;
				nqLog.LogTraceInfo("TubeScanMain.processNewStripes: Processing repeat {0}.", lCurrentRepeatNumber);

				// These copies are taken before the repeat is processed. The precision check
				// before the repeat height push compares LastFineRegistrationPrecision with
				// CurrentFineRegistrationPrecision.
				GD.Production.LastGoodRegistrationX = GD.Production.RegistrationXY.RegX;
				GD.Production.LastFineRegistrationPrecision = GD.Production.CurrentFineRegistrationPrecision;

				long lCurrentEventTime_ticks = Stopwatch.GetTimestamp();

				double lDiffOfEvent = Time.FromTicksToMilliseconds(lastEventTime_ticks, lCurrentEventTime_ticks);
				DebugOutput.DebugEventTimeSpan((int)lDiffOfEvent);

				lastEventTime_ticks = lCurrentEventTime_ticks;
				++lNumberOfRepeatsProcessed;
				DebugOutput.DebugInspPerEvent(lNumberOfRepeatsProcessed);

				// One repeat plus the visible extra lines on both sides, for example 1000 + 2 × 10
				// = 1020 lines, is cut from the ring buffer starting at nextUsedLine.
				int lNumberOfLinesProcessed = GD.Settings.CameraRepeatHeightCorrected_lines + 2 * GD.Production.NumberOfVisibleExtraLinesBeforeAndAfterRepeat;
				var lBitmapRingBufferRegion = GD.Memory.StripedBitmapRingBuffer.CreateCircularSnapShot(nextUsedLine, lNumberOfLinesProcessed);
				lBitmapRingBufferRegion.RowsInUse = lNumberOfLinesProcessed;
				lBitmapRingBufferRegion.ColumnsInUse = lBitmapRingBufferRegion.Width;
				bool lWasJunction;
				// Returns defect flags for the repeat and reports through lWasJunction whether the
				// repeat was a junction.
				InspectionDefectType lDefectType = ProcessStripedBitmapRingBufferSnapshot(lRollDefectHistory.RepeatCounterTotal,
					GD.Statistic.ProcessedLines, lBitmapRingBufferRegion, indexOfCurrentRepeatInLiveView, GD.Production.NumberOfRepeatsToShowInLiveView,
					aBlobFilters, stripeCorrectionAreaStart, stripeCorrectionAreaEnd, out lWasJunction, true);

				#region Defect pipe file writing

				if (IsDynamicRollMap)
				{
					// Stays -1 unless an inspection defect is found. The track event below
					// receives this value.
					int lVectorPosOfDefect = -1;
					bool lAutoWasteMode = GD.SystemSettings.WasteConfiguration.AutoWasteMode;

					if (GD.Production.RunFineInspection)
					{
						int lVectorPosOfMeasurement = -1;

						if (lDefectType.HasFlag(InspectionDefectType.InspectionDefect))
						{
							// The current count less one, taken before the entry is written below;
							// it stays -1 while no defect file is open for writing.
							lVectorPosOfDefect = (int)(GD.Production.defectFileWrite?.TotalNumberOfEntries ?? 0) - 1;

							if (lDefectType.HasFlag(InspectionDefectType.MeasurementDefect))
							{
								lVectorPosOfMeasurement = lCurrentRepeatNumber;
							}

							// A defect entry is written only when a defect file is open. The lane
							// roll map below is still updated without one, using position -1.
							if (null != GD.Production.defectFileWrite)
							{
								double lPrecision = GD.Production.LastFineRegistrationPrecision;
								// Disabled synchronisation is recorded by adding 2.0 for X and 4.0
								// for Y to the stored precision, so 0.9 with both disabled is
								// written as 6.9.
								if (GD.Settings.DisableXSynchronisation)
								{
									lPrecision += 2.0;
								}
								if (GD.Settings.DisableYSynchronisation)
								{
									lPrecision += 4.0;
								}
								GD.Production.defectFileWrite.DefectFileCreateInspectionEntry(
									(ulong)GD.Statistic.ProcessedLines,
									(ulong)lCurrentRepeatNumber,
									GD.Production.RegistrationXY.RegX,
									GD.Production.RegistrationXY.RegY,
									GD.Production.CurrentFineRegistrationPrecisionReference,
									lPrecision,
									GD.Memory.mReference,
									(ulong)GD.Production.RepeatNumberOfReferenceImage,
									(ulong)GD.Production.LineNumberOfReferenceImage,
									lBitmapRingBufferRegion,
									GD.Memory.mFeatureMapByte,
									aBlobFilters,
									mInspectionResults,
									UseShadowBufferInspectionZones ? GD.Memory.mLaneAreasShadow : GD.Memory.mLaneAreas,
									(uint)GD.Settings.StripeWidthTotalNumberOfUsedPixels,
									GD.Production.WasteOperationControl,
									GD.Production.CurrentRollTicket?.RepeatConfig?.InPixels?.Lanes,
									lAutoWasteMode);
							}

							if (null != dynamicRollMapWindow)
							{
								// Lanes are 1-based in mInspectionResults and in the roll map, so
								// column 0 of the results is not read here. A lane counts as
								// defective if any of its images has a result above 0.
								for (int lParallelLaneNumber = 0; lParallelLaneNumber < GD.Settings.NumberOfLanes; ++lParallelLaneNumber)
								{
									bool lDefectFound = false;

									int lLaneNumber = lParallelLaneNumber + 1;
									for (int lParallelImageNumber = 0; lParallelImageNumber < GD.Settings.ImagesPerLane; ++lParallelImageNumber)
									{
										if (mInspectionResults[lParallelImageNumber, lLaneNumber] > 0)
										{
											lDefectFound = true;
										}
									}

									if (lDefectFound)
									{
										if (!lAutoWasteMode)
										{
											// Not in automatic mode -> all defects create waste:
											DefectsDataInstance.rmwAddLaneDefectOnCurrentPosition(lLaneNumber, (int)(GD.Production.defectFileWrite?.TotalNumberOfEntries ?? 0) - 1, WasteState.Detected, lVectorPosOfMeasurement, true);
										}
										else
										{
											// Automatic mode -> only lanes in a waste state:
											if ((GD.Production.WasteOperationControl[lParallelLaneNumber] & (WasteState.Detected | WasteState.PrecautionaryArea | WasteState.UserPrecautionaryArea)) != 0)
											{
												DefectsDataInstance.rmwAddLaneDefectOnCurrentPosition(lLaneNumber, (int)(GD.Production.defectFileWrite?.TotalNumberOfEntries ?? 0) - 1, GD.Production.WasteOperationControl[lParallelLaneNumber], lVectorPosOfMeasurement, false);
											}
										}
									}
									else if (GD.Production.WasteOperationControl[lParallelLaneNumber].HasFlag(WasteState.ManualWaste))
									{
										// Manual Lane Waste:
										DefectsDataInstance.rmwAddLaneDefectOnCurrentPosition(lLaneNumber, (int)(GD.Production.defectFileWrite?.TotalNumberOfEntries ?? 0) - 1, GD.Production.WasteOperationControl[lParallelLaneNumber], lVectorPosOfMeasurement, false);
									}
								}
								// Web waste is added once per repeat, after all lanes.
								DefectsDataInstance.AddWebWaste(GD.Production.WasteOperationControl.WebWasteState);
							}
						}
						else if (lAutoWasteMode && null != dynamicRollMapWindow)
						{
							for (int lParallelLaneNumber = 0; lParallelLaneNumber < GD.Settings.NumberOfLanes; ++lParallelLaneNumber)
							{
								// Manual Lane Waste:
								if (GD.Production.WasteOperationControl[lParallelLaneNumber].HasFlag(WasteState.ManualWaste))
								{
									DefectsDataInstance.rmwAddLaneDefectOnCurrentPosition(lParallelLaneNumber + 1, (int)(GD.Production.defectFileWrite?.TotalNumberOfEntries ?? 0) - 1, GD.Production.WasteOperationControl[lParallelLaneNumber], 0, false);
								}
							}
							DefectsDataInstance.AddWebWaste(GD.Production.WasteOperationControl.WebWasteState);
						}
					}

					// Track events are tested independently of the fine inspection branch; the
					// track event is written only when distance monitoring is on and a measurement
					// defect was found.
					if (distanceMonitoring.Enabled && lDefectType.HasFlag(InspectionDefectType.MeasurementDefect))
					{
						DefectsDataInstance.rmwAddTrackEvent(1, lCurrentRepeatNumber, lCurrentRepeatNumber, lVectorPosOfDefect);
					}
				}
				#endregion

				if (IsQLinkClient)
				{
					QLinkRewinder.DefectsDataInstance.LivePositionIncrement(GD.Settings.NumberOfLanes);
				}

				#region Snapshot Recording

				if (IsSnapshotRecording
					&& snapshotRecordingClassObject.CanAcceptSnapshot(GD.Statistic.CurrentLastProcessedLines))
				{
					snapshotRecordingClassObject.AcceptSnaphsot(GD.Statistic.CurrentLastProcessedLines, lBitmapRingBufferRegion, GD.Production.ActiveRollDefectHistory.RepeatCounterTotal);
				}

				#endregion

				#region nextUsedLine Calculation

				// The previous registered top line is saved before it is overwritten, because the
				// repeat height measurement below needs both values.
				int previousTopLineAfterRegistration = currentTopLineAfterRegistration;
				currentTopLineAfterRegistration = lBitmapRingBufferRegion.TopLine;

				// The next step uses the queue's last accepted value, rounded to whole lines, not
				// its average.
				var dynRepeatHeightAverage = (int)Math.Round(((nqToleranceQueue<double, double>)GD.Production.DynRepeatHeight).LastAcceptedValue);

				#endregion

				#region Update DynamicRepeatHeight

				lastNextUsedLine = nextUsedLine;

				// The next repeat starts one repeat height after this repeat's registered top
				// line, not after the old nextUsedLine, so registration shifts carry over into the
				// next snapshot.
				nextUsedLine = (int)lBitmapRingBufferRegion.ApplyOffset(lBitmapRingBufferRegion.TopLine, dynRepeatHeightAverage);

				int lNewTriggerPosition_lines;
				long lNewTriggerAbsolutePositions_lines;
				// When the sync LED state is not read, the stored trigger positions are cleared so
				// stale positions are not used later.
				if (!GD.TCProduction.ReadSyncLedsState)
				{
					GD.TCProduction.TriggerAbsolutePositions_lines.Clear();
				}
				else
				{
					lNewTriggerPosition_lines = nqTraversingCameraCode.Instance.LocateTraversingCameraSequence_lines(
						GD.Settings.TraversingCamera_CorrectedLabelRepeatHeight_linesInt,
						GD.TCProduction.TriggerAbsolutePositions_lines,
						GD.Statistic.ProcessedLines,
						GD.Production.RegistrationXY.RegY,
						out lNewTriggerAbsolutePositions_lines);

					// int.MaxValue means no traversing camera sequence was found; the previous
					// trigger positions are then kept.
					if (lNewTriggerPosition_lines != int.MaxValue)
					{
						GD.TCProduction.CurrentTriggerAbsolutePosition_lines = lNewTriggerAbsolutePositions_lines;
						GD.TCProduction.TriggerPosition_lines = lNewTriggerPosition_lines;
					}
				}

				// The repeat height history takes the measured distance between this and the
				// previous registered top line only when both registrations are above 0.8
				// precision, and only within the queue's tolerance of its average (after a reset
				// the previous top line is 0).
				if (GD.Production.LastFineRegistrationPrecision > 0.8 && GD.Production.CurrentFineRegistrationPrecision > 0.8)
				{
					int lRepeatDiffToPrevious_lines = lBitmapRingBufferRegion.GetLinesDiff(currentTopLineAfterRegistration, previousTopLineAfterRegistration);
					double fineRegistrationPrecision = Math.Min(GD.Production.LastFineRegistrationPrecision, GD.Production.CurrentFineRegistrationPrecision);
					GD.Production.DynRepeatHeight.Push(lRepeatDiffToPrevious_lines);
				}


				#endregion

				int lImageNumber = lRollDefectHistory.LabelLineCounter;
				GD.Production.InspectionHasRunOnLastRepeat = lRollDefectHistory.GetImageInspectionOff(lImageNumber) >= 0x80000000;

				// The distance from the old to the new nextUsedLine in the ring buffer is the
				// number of lines this repeat consumed. Subtracting it from accumulatedLines lets
				// the loop condition test what remains.
				int lDistanceDirty = lBitmapRingBufferRegion.GetCircularLinesDiff(
					nextUsedLine,
					lastNextUsedLine);

				accumulatedLines -= lDistanceDirty;

				totalProcessedLines += lDistanceDirty;
				totalRegistrationY += GD.Production.RegistrationXY.RegY;

				GD.Statistic.RepeatProcessed(lDistanceDirty, 0);

				// Stays 0 unless a count stop is enabled. When both stops are enabled, the good
				// count replaces the total count.
				long totalCountToCompare = 0;
				if (GD.Settings.TotalRepeatCountStopEnabled)
				{
					totalCountToCompare = (GD.Settings.UseLabelCountInsteadOfRepeatCount
						? lRollDefectHistory.LabelCounterTotal
						: lRollDefectHistory.RepeatCounterTotal);
				}

				if (GD.Settings.GoodCountStopEnabled)
				{
					totalCountToCompare = (GD.Settings.UseLabelCountInsteadOfRepeatCount
						? lRollDefectHistory.GetGoodLabelCounterTotal(GD.Settings.CountLabelsAsBadWhenInspectionIsOff)
						: lRollDefectHistory.GetGoodRepeatCounterTotal(GD.Settings.CountLabelsAsBadWhenInspectionIsOff));
				}

				#region Normal Final Stop Defect

				// The defect signal is queued at most once, guarded by its triggered flag. The
				// total count window opens only without rewinder control.
				if (GD.Settings.UseDefectSignalControl
					&& totalCountToCompare >= GD.Settings.TotalRepeatCountStop
					&& GD.Settings.TotalRepeatCountStop > 0
					&& !GD.Production.RepeatCounterForDefectAlreadyTrigged)
				{
					GD.Production.RepeatCounterForDefectAlreadyTrigged = true;
					InsertSignalInQueue(GD.Production.qDefects, GD.Statistic.ProcessedLines, currentTopLineAfterRegistration,
						GD.Production.RegistrationXY.RegX, GD.Production.RegistrationXY.RegY, GD.Production.CurrentFineRegistrationPrecision, null, lCurrentRepeatNumber, /*isGrabable*/true);
					if (!GD.Settings.UseRewinderControl)
					{
						_inv_ShowTotalCountWindow();
					}
				}

				#endregion

				#region Normal Final Stop

				int averageNextRepeatHeight = (int)Math.Round(((nqToleranceQueue<double, double>)GD.Production.DynRepeatHeight).AverageValue);

				// Converts the camera-to-target distance into whole repeats. With 2500 lines and
				// an average of 1000, this gives 2.
				long totalShiftBack = GD.Settings.CurrentCameraToTarget_lines / averageNextRepeatHeight;

				// For a positive distance this never fires. For a negative one, integer division
				// truncates toward zero and this decrement makes it a floor: -2500 / 1000 gives
				// -2, -2000 is greater than -2500, so the result becomes -3.
				if (totalShiftBack * averageNextRepeatHeight > GD.Settings.CurrentCameraToTarget_lines)
				{
					--totalShiftBack;
				}

				// When labels are counted, each repeat holds ImagesPerLane labels, so the shift is
				// scaled by that number.
				var finalStopRepeatAdjustment = (!GD.Settings.UseLabelCountInsteadOfRepeatCount ?
					totalShiftBack :
					totalShiftBack * GD.Settings.ImagesPerLane);

				// The final stop fires early by the repeats that lie between camera and target.
				// With a stop count of 5000, a shift of 3 and a count of 4997, it triggers, and
				// the signal is queued at ProcessedLines + 3 × the average height.
				if (totalCountToCompare + finalStopRepeatAdjustment >= GD.Settings.TotalRepeatCountStop
					&& GD.Settings.TotalRepeatCountStop > 0
					&& !GD.Production.RepeatCounterForFinalStopAlreadyTrigged)
				{
					long finalStopShiftBack = totalShiftBack * averageNextRepeatHeight;
					GD.Production.RepeatCounterForFinalStopAlreadyTrigged = true;
					InsertSignalInQueue(GD.Production.qFinalStop, GD.Statistic.ProcessedLines + finalStopShiftBack,
						currentTopLineAfterRegistration, GD.Production.RegistrationXY.RegX,
						GD.Production.RegistrationXY.RegY, GD.Production.CurrentFineRegistrationPrecision, null, lCurrentRepeatNumber, /*isGrabable*/true);
				}

				#endregion

				GD.Production.NumberOfRepeatsSinceLastProgramReset++;

				// Returns false when the repeat counters overflow. On the first overflow,
				// processing is paused, the window is shown and the method returns. If the flag is
				// already set, the loop is left instead.
				if (!lRollDefectHistory.IncrementRepeatAndLabelCounters(GD.Settings.ImagesPerLane,
																		GD.Settings.NumberOfLanes,
																		System.Linq.Enumerable.Select(NewInspectionZonesLanes, lane => new TubeContracts.Structs.LANEstruc { left_pos = lane.left_pos, width = lane.width, enabled = lane.enabled }),
																		GD.Production.InspectionEnabled))
				{
					if (repeatOverflowReached) break;

					repeatOverflowReached = true;
					GD.Production.PauseNormalDataProcessing = true;
					ShowRepeatOverflowWindow();
					return;
				}

				if (null != dynamicRollMapWindow)
				{
					DefectsDataInstance.LivePositionIncrementToMaximum();
				}

				// The live-view slot wraps back to 0 after NumberOfRepeatsToShowInLiveView
				// repeats.
				indexOfCurrentRepeatInLiveView++;
				if (indexOfCurrentRepeatInLiveView >= GD.Production.NumberOfRepeatsToShowInLiveView)
					indexOfCurrentRepeatInLiveView = 0;

				#region Debug Timing

				if (null != lBitmapRingBufferRegion)
				{
					DebugOutput.DebugLineDiff(lBitmapRingBufferRegion.TopLine, GD.Memory.StripedBitmapRingBuffer.Height);
					DebugOutput.DebugAPDiff(GD.Statistic.LineLag);
				}

				// A junction is counted as one more processed repeat with no lines.
				if (lWasJunction)
					GD.Statistic.RepeatProcessed(0, 0);
			
				#endregion

				#region Workflow Things

				// Workflow signals are handled only while the rewinder is synced. A queued signal
				// is passed once the repeat counter reaches its enqueue repeat number; skipped
				// signals are passed without inserting anything.
				if (GD.Production.RewinderIsSynced)
				{
					nqWorkflowSignalRepeat lSignal = WorkflowDefectSignalQueue.Peek();
					if (WorkflowDefectSignalQueue.Count > 0 && lRollDefectHistory.RepeatCounterTotal >= lSignal.EnqueueStopSignalOnRepeatNumber)
					{
						WorkflowDefectSignalQueue.MoveNext();
						if (GD.Settings.UseDefectSignalControl && !lSignal.IsSkipped)
						{
							// DefectSignal:
							double defectSignalQueueValue = 0;
							// The remaining repeats are turned into lines and corrected by the
							// current deviation. Target 105 at repeat 100 with an average height
							// of 1000 gives 5000; with ProcessedLines 50 past
							// TargetPosition_lines, the result is 5050.
							defectSignalQueueValue = (lSignal.DefectTargetRepeat - GD.Production.ActiveRollDefectHistory.RepeatCounterTotal);
							defectSignalQueueValue = defectSignalQueueValue * ((nqToleranceQueue<double, double>)GD.Production.DynRepeatHeight).AverageValue;
							defectSignalQueueValue = defectSignalQueueValue + (GD.Statistic.ProcessedLines - lSignal.TargetPosition_lines);     // plus/minus actual deviation from projected position
							InsertWorkflowSignalInQueue(GD.Production.qDefects, (long)defectSignalQueueValue, (int)lSignal.DefectPosition);
						}
					}

					nqWorkflowSignalRepeat finalStopSignal = WorkflowFinalStopQueue.Peek();
					if (WorkflowFinalStopQueue.Count > 0 && lRollDefectHistory.RepeatCounterTotal >= finalStopSignal.EnqueueStopSignalOnRepeatNumber)
					{
						WorkflowFinalStopQueue.MoveNext();
						if (GD.Settings.UseRewinderControl && !finalStopSignal.IsSkipped)
						{
							// FinalStop:
							var finalStopQueueValue = nqCalc.CalculateWorkflowSignalPosition_lines(finalStopSignal.StopTargetRepeat, finalStopSignal.TargetPosition_lines);
							InsertWorkflowSignalInQueue(GD.Production.qFinalStop, finalStopQueueValue, (int)finalStopSignal.DefectPosition);
						}
					}

					nqLog.LogTraceInfo("TubeScanMain.processNewStripes: Processing repeat {0} done.", lCurrentRepeatNumber);
				}
				#endregion
			}
		}

		#endregion

		#region Special Defect Queue Image Generation

		/// <summary>
		/// Rebuilds the snapshot of one queued repeat at aDataLine and re-inspects it for display.
		/// Coarse inspection takes priority when both inspections are on. The result, the snapshot
		/// and RegX are stored in fields before ShowDefectQueueImage is called.
		/// </summary>
		private void specialProcessDefectQueueBuffer(long aDataLinePrev, int aRegXPrev, long aDataLine, int aRegX, int aRegY, double aRegQuality, nqBlobFilter[] aBlobFilters, long repeatCounter, bool isSkippable)
		{
			int numberOfLinesProcessed = GD.Settings.CameraRepeatHeightCorrected_lines + 2 * GD.Production.NumberOfVisibleExtraLinesBeforeAndAfterRepeat;
			var lBitmapRingBufferRegion = GD.Memory.StripedBitmapRingBuffer.CreateCircularSnapShot((int)aDataLine, numberOfLinesProcessed);
			lBitmapRingBufferRegion.RowsInUse = numberOfLinesProcessed;
			lBitmapRingBufferRegion.ColumnsInUse = lBitmapRingBufferRegion.Width;

			bool lUseShadowBufferMinMax = UseShadowBufferMinMax;
			bool lUseShadowBufferInspectionZones = UseShadowBufferInspectionZones;

			bool lDefectHasBeenDetected = false;

			if (GD.Production.RunCoarseInspection)
			{
				lDefectHasBeenDetected = CoarseInspection(lUseShadowBufferMinMax,
					lUseShadowBufferInspectionZones, -1, 0, lBitmapRingBufferRegion,
					0,
					aRegX, aRegY, aRegQuality,
					true,
					true,
					isSkippable);

			}
			else if (GD.Production.RunFineInspection)
			{
				lDefectHasBeenDetected = FineInspection(lUseShadowBufferMinMax,
					lUseShadowBufferInspectionZones, -1, 0, lBitmapRingBufferRegion,
					aRegX, aRegY, aRegQuality, aBlobFilters,
					true,
					true,
					null, null, // No stripe correction indicators
					isSkippable);
			}

			// Distance measurement is given the inspection result, and its own result is OR-ed in,
			// so either check marks the image as defective.
			lDefectHasBeenDetected |= DistanceMeasurement(lBitmapRingBufferRegion, -1, aDataLinePrev, aRegXPrev, aRegX, 0,

				GD.Settings.RotateLiveImage,
				true,
				0,
				aRegQuality, lDefectHasBeenDetected, isSkippable);

			queueDefectImageSnapshot = lBitmapRingBufferRegion;
			wasDefectInShowDefectQueueImage = lDefectHasBeenDetected;
			regXInShowDefectQueueImage = aRegX;

			// Live image updates are suppressed only for the duration of ShowDefectQueueImage.
			GD.Production.SuppressLiveImageView = true;
			ShowDefectQueueImage(lDefectHasBeenDetected, aRegX);
			GD.Production.SuppressLiveImageView = false;
		}

		/// <summary>
		/// Leaves live view suppressed after showing the roll map image.
		/// specialProcessFromRollMapContinue or specialShowLastDefaultLiveView clears the
		/// suppression again.
		/// </summary>
		private void ShowDefectImage(ShowDefectImageTask task)
		{
			GD.Production.SuppressLiveImageView = true;
			ShowRollmapDefectImage(task);
		}

		private void specialProcessFromRollMapContinue()
		{
			GD.Production.SuppressLiveImageView = false;
		}

		/// <summary>
		/// Re-enables live view and, when the strobe window exists, restores it from the live
		/// image.
		/// </summary>
		private void specialShowLastDefaultLiveView()
		{
			GD.Production.SuppressLiveImageView = false;
			if (null != strobeWindowWPF)
			{
				RestoreFromLiveImage();
			}
		}

		#endregion
	}
}

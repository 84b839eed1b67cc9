using System;
using System.Linq;

namespace TubeScan
{
    public partial class TubeScanMain
    {
        #region Forward references

        /// <summary>
        /// Maps a defect point from Image coordinates to Screen Coordinates (defined by this window with (0,0) for visible part).
        /// </summary>
        /// <returns> the point in screen coordinates</returns>
        /// <remarks>The registration X is not taken into account as the x coordinate is presented as reality to the user</remarks>
        private System.Drawing.Point ImageToScreenMapping(System.Drawing.Point imagePoint)
        {
            // With rotation, the Y axis is shifted by one corrected repeat height so the mapped
            // point stays inside the visible window.
            var yOffset = TubeBase.GD.Settings.RotateLiveImage ? TubeBase.GD.Settings.CameraRepeatHeightCorrected_lines : 0;
            // Only the left reference offset is removed from X. The registration X is left out on
            // purpose, as the remarks explain.
            int screenX = (int)((imagePoint.X - TubeBase.GD.Settings.LeftOffsetInReferenceImage) * TubeBase.GD.Settings.UserControlWindowScaleWidth);
            // The extra lines shown before the repeat are subtracted so that screen row 0 is the
            // first visible line and not the repeat start.
            int screenY = (int)(((imagePoint.Y - TubeBase.GD.Production.NumberOfVisibleExtraLinesBeforeAndAfterRepeat + yOffset) * TubeBase.GD.Settings.UserControlWindowScaleHeight));
            var screenPoint = new System.Drawing.Point(screenX, screenY);
            return screenPoint;
        }

        private void OutputInspectionResults(bool aDefectDetected,
                                            int aBufferHeight,
                                            long aCurrentCameraPosition,
                                            long aDataLine,
                                            int aRegX, int aRegY, double aRegQuality,
                                            long aPosIndex,
                                            int repeatID,
                                            bool isSkippable)
        {
            // Handle defect repeat accumulation
            bool doHandling;
            // A zero or negative accumulation setting turns accumulation off, so every detected
            // defect is handled at once.
            if (TubeBase.GD.Settings.DefectRepeatAccumulation > 0)
            {
                if (aDefectDetected)
                    TubeBase.GD.Production.DefectRepeatAccumulated = TubeBase.GD.Production.DefectRepeatAccumulated + 1;
                else
                    TubeBase.GD.Production.DefectRepeatAccumulated = 0;

                // Handling starts only once this many consecutive defective repeats have been
                // seen. A single clean repeat resets the count to zero.
                doHandling = TubeBase.GD.Production.DefectRepeatAccumulated >= TubeBase.GD.Settings.DefectRepeatAccumulation;
            }
            else
                doHandling = true;


            // SetResults fills mLaneResults, mLaneResultMasks and mImageLineDefectDetected, which
            // the loop below reads. Lanes are passed as an enabled-flag sequence in lane order.
            bool errorDetected = TubeBase.GD.Production.ActiveRollDefectHistory.SetResults(mInspectionResults, NewInspectionZonesLanes.Select(lane => lane.enabled),
                TubeBase.GD.Settings.ImagesPerLane, TubeBase.GD.Settings.NumberOfLanes, mLaneResults, mLaneResultMasks, mImageLineDefectDetected,
                stepperMotorStarted, TubeBase.GD.Production.InspectionEnabled, TubeBase.GD.Settings.CountLabelsAsBadWhenInspectionIsOff);

            // Stop and marker signals are queued only once the accumulation threshold is reached.
            // The error event below still fires for every detected error.
            if (errorDetected && doHandling)
            {
                for (int i = 0; i < TubeBase.GD.Settings.ImagesPerLane; i++)
                {
                    // Only image lines flagged in the per-image result array produce signals. The
                    // array is filled by SetResults just above, so that call must come first.
                    if (mImageLineDefectDetected[i] && TubeBase.GD.Settings.DefectStopEnabled)
                    {
                        // With a rotated live image, the image order is reversed so the signal
                        // slot matches the physical order on the web. For example, with 4 images
                        // per lane, image 0 maps to slot 3.
                        var signalPos = TubeBase.GD.Settings.RotateLiveImage ? TubeBase.GD.Settings.ImagesPerLane - 1 - i : i;
                        if (TubeBase.GD.Settings.UseDefectSignalControl)
                        {
                            // Signal distance is the position index plus the fixed
                            // camera-to-defect offset plus this image's share of the buffer
                            // height. For example, with 4 images per lane, signalPos 1 and a
                            // buffer height of 800 lines, the offset is (1/4)*800 = 200 lines.
                            var distance = aPosIndex + TubeBase.GD.Settings.CurrentCameraToDefect_lines + (long)(((float)signalPos / TubeBase.GD.Settings.ImagesPerLane) * aBufferHeight);
                            InsertSignalInQueue(TubeBase.GD.Production.qDefects, distance, aDataLine, aRegX, aRegY, aRegQuality, null, repeatID, isSkippable, TubeBase.SystemQueues.EntrySource.INSPECTION);
                        }
                        if (TubeBase.GD.Settings.UseRewinderControl)
                        {
                            // This uses the same formula as the defect queue but with the
                            // camera-to-target offset, so the rewinder stop lands at its own
                            // station.
                            var distance = aPosIndex + TubeBase.GD.Settings.CurrentCameraToTarget_lines + (long)(((float)signalPos / TubeBase.GD.Settings.ImagesPerLane) * aBufferHeight);
                            InsertSignalInQueue(TubeBase.GD.Production.qFinalStop, distance, aDataLine, aRegX, aRegY, aRegQuality, null, repeatID, isSkippable, TubeBase.SystemQueues.EntrySource.INSPECTION);
                        }
                    }
                }
            }

            // The event fires whenever SetResults reports an error, even when accumulation holds
            // back the queued signals.
            if (errorDetected)
                NotifyErrorDetected(aCurrentCameraPosition, aPosIndex, previousTopLine, previousRegistrationX, aDataLine, aRegX, aRegY, aRegQuality, repeatID, isSkippable);
        }

        /// <summary>
        /// Raises the error detected event.
        /// </summary>
        public void NotifyErrorDetected(long aCurrentCameraPosition, long aPosIndex, long aDataLinePrev, int aRegXPrev, long aDataLine, int aRegX, int aRegY, double aRegQuality, int repeatID, bool isSkippable)
        {
            // The delegate is copied to a local before the null check so that a handler detaching
            // on another thread between the check and the call cannot cause a null invoke.
            var evt = TubeBase.GD.Production.EvtErrorDetected;

            // event signal is being fired
            evt?.Invoke(aCurrentCameraPosition, aPosIndex, aDataLinePrev, aRegXPrev, aDataLine, aRegX, aRegY, aRegQuality, repeatID, isSkippable);
        }

        /// <summary>
        /// Fills the inspection result for the case that no inspection was done.
        /// </summary>
        private void FillNoInspectionResults()
        {
            TubeBase.GD.Production.ActiveRollDefectHistory.FillNoInspectionResults(NewInspectionZonesLanes.Select(lane => lane.enabled),
                TubeBase.GD.Settings.ImagesPerLane, TubeBase.GD.Settings.NumberOfLanes, mLaneResults, mLaneResultMasks, stepperMotorStarted);
        }

        /// <summary>
        /// Handles the measurement signaling.
        /// </summary>
        /// <param name="results"> the results list</param>
        /// <param name="aBufferHeight">the height of the image line; mostly used for latency compensation</param>
        /// <param name="aCurrentCameraPosition">The sampled camera position when signal was done</param>
        /// <param name="aDataLine">The current data line</param>
        private void OutputMeasurementResult(
                  TubeBase.nqDistanceMonitoringZone.MeasurementResult[] results,
                 int aBufferHeight,
                 long aCurrentCameraPosition,
                 long aDataLine,
                 int aRegX, int aRegY, double aRegQuality,
                 long aPosIndex,
                 bool isInSignalQueueAlready,
                 int repeatID,
                 bool isSkippable)
        {

            // A measurement result is recorded per zone index. A null entry stands for a zone with
            // no result and is stored as NaN with error code -1.
            var history = TubeBase.GD.Production.ActiveRollDefectHistory;

            // record results in defect list
            for (int i = 0; i < results.GetLength(0); i++)
            {
                var result = results[i];
                if (result == null)
                {
                    history.SetMeasurementDefect(i, Double.NaN, -1);
                }
                else
                {
                    history.SetMeasurementDefect(i, result.DifferenceInMillimeter, (int)result.MeasurementError);
                }
            }
            // The counter is incremented before it is assigned, so the window shows the new total
            // including this result.
            measurementResultsWindow.MeasurementDefectCount = ++history.MeasurementDefectCounter;

            // When a signal for this position is already queued, the result is still recorded and
            // counted, but no second signal or event is raised.
            if (isInSignalQueueAlready)
                return;

            if (TubeBase.GD.Settings.DefectStopEnabled)
            {
                // Measurement signals always use the first image slot, or the last one when the
                // image is rotated. So the fraction is 0, or (n-1)/n of the buffer height.
                var signalPos = TubeBase.GD.Settings.RotateLiveImage ? TubeBase.GD.Settings.ImagesPerLane - 1 : 0;
                if (TubeBase.GD.Settings.UseDefectSignalControl)
                {
                    var distance = aPosIndex + TubeBase.GD.Settings.CurrentCameraToDefect_lines + (long)(((float)signalPos / TubeBase.GD.Settings.ImagesPerLane) * aBufferHeight);
                    InsertSignalInQueue(TubeBase.GD.Production.qDefects, distance, aDataLine, aRegX, aRegY, aRegQuality, null, repeatID, isSkippable, TubeBase.SystemQueues.EntrySource.MEASUREMENT);
                }
                if (TubeBase.GD.Settings.UseRewinderControl)
                {
                    var distance = aPosIndex + TubeBase.GD.Settings.CurrentCameraToTarget_lines + (long)(((float)signalPos / TubeBase.GD.Settings.ImagesPerLane) * aBufferHeight);
                    InsertSignalInQueue(TubeBase.GD.Production.qFinalStop, distance, aDataLine, aRegX, aRegY, aRegQuality, null, repeatID, isSkippable, TubeBase.SystemQueues.EntrySource.MEASUREMENT);
                }
            }

            // Unlike the inspection path, this event is not gated by accumulation and fires for
            // every measurement result that reaches this point.
            NotifyErrorDetected(aCurrentCameraPosition, aPosIndex, previousTopLine, previousRegistrationX, aDataLine, aRegX, aRegY, aRegQuality, repeatID, isSkippable);

        }

        /// <summary>
        /// Insert a special workflow signal in queue. These signals are never skippable
        /// </summary>
        /// <param name="queue">the queue</param>
        /// <param name="signalPosition">the position it should be placed</param>
        /// <param name="repeatID">the linking point</param>
        public void InsertWorkflowSignalInQueue(TubeBase.SystemQueues.nqRingBufferWithPriority<TubeBase.SystemQueues.nqSignalEntry, long> queue, long signalPosition, int repeatID)
        {
            // The current registration values are snapshotted at the moment of insertion. The
            // entry is marked not skippable and tagged as a workflow source.
            InsertSignalInQueue(queue, signalPosition, currentTopLineAfterRegistration, TubeBase.GD.Production.RegistrationXY.RegX,
                            TubeBase.GD.Production.RegistrationXY.RegY, TubeBase.GD.Production.CurrentFineRegistrationPrecision, null, repeatID, false, TubeBase.SystemQueues.EntrySource.WORKFLOW);
        }

        /// <summary>
        /// All signal entries are built here, so every queue sees the same fields whichever insert
        /// strategy is used. Signals without a source (the repeat count stops) count as the inspection's.
        /// </summary>
        private void InsertSignalInQueue(TubeBase.SystemQueues.nqRingBufferWithPriority<TubeBase.SystemQueues.nqSignalEntry, long> aQueue,
            long aSignalPosition, long aDataLine, int aRegX, int aRegY, double aRegQuality, Func<long, bool> aFunctor, int repeatID, bool isSkippable, TubeBase.SystemQueues.EntrySource aSignalSource = TubeBase.SystemQueues.EntrySource.INSPECTION)
        {
            var entry = new TubeBase.SystemQueues.nqSignalEntry
            {
                dataline = aDataLine,
                RegX = aRegX,
                RegY = aRegY,
                RegQuality = aRegQuality,
                func = aFunctor,
                IsSkipable = isSkippable,
                RepeatID = repeatID,
                SignalPosition = aSignalPosition,
                SignalSource = aSignalSource
            };

            // Different inserts strategies depending on whether there is a QLink rewinder
            if (QLinkRewinder != null)
                PriorityInsertSignalInQueue(aQueue, ref entry, TubeBase.GD.Settings.ImageHeight_lines / 2);
            else
                AppendSignalInQueue(aQueue, ref entry);
        }

        /// <summary>
        /// Appends a signal at the end of the queue
        /// </summary>
        /// <param name="aQueue"> the queue to use</param>
        /// <param name="entry">the entry</param>
        private void AppendSignalInQueue(TubeBase.SystemQueues.nqRingBufferWithPriority<TubeBase.SystemQueues.nqSignalEntry, long> aQueue, ref TubeBase.SystemQueues.nqSignalEntry entry)
        {
            aQueue.Enqueue(ref entry);
        }

        /// <summary>
        /// Priority append a signal in queue based on its camera num position and priority
        /// Although it is using tolerance, the epsilon used is just one page, which should cover multi-camera latencies
        /// </summary>
        /// <param name="aQueue"> the queue to use</param>
        /// <param name="entry">the entry</param>
        private void PriorityInsertSignalInQueue(TubeBase.SystemQueues.nqRingBufferWithPriority<TubeBase.SystemQueues.nqSignalEntry, long> aQueue, ref TubeBase.SystemQueues.nqSignalEntry entry, long epsilon)
        {
            // Entries whose positions differ by no more than epsilon are treated as matching when
            // the ordered position is chosen.
            aQueue.OrderedInsertWithTolerance(ref entry, epsilon);
        }

        #endregion

        /// <summary>
        /// Live images are shown only while the line lag stays within the shown repeats plus the
        /// reference repeats plus 3 extra repeats, with 25 more lines of slack. For example, with a
        /// repeat of 1000 lines, 2 shown repeats and 1 reference repeat, up to 6025 lines of lag
        /// are allowed.
        /// </summary>
        private bool AllowShowImage => TubeBase.GD.Statistic.LineLag <= TubeBase.GD.Production.LiveViewMaxLineLag(TubeBase.GD.Settings.CameraRepeatHeightCorrected_lines);
        private bool IsDynamicRollMap => dynamicRollMapWindow != null;
        private bool IsSnapshotRecording => snapshotRecordingClassObject != null;
        private bool IsQLinkClient => QLinkRewinder != null;

        #region Revert to WinForms

        /// <summary>
        /// Executes the given method on the UI thread
        /// </summary>
        /// <param name="method">the method to execute</param>
        [System.Runtime.TargetedPatchingOptOut("Performance critical to inline this type of method across NGen image boundaries")]
        private object MethInvoke(Delegate method) => TubeBase.GD.MethInvoke(this, method);

        /// <summary>
        /// Executes the given method on the UI thread
        /// </summary>
        /// <param name="method">the method to execute</param>
        [System.Runtime.TargetedPatchingOptOut("Performance critical to inline this type of method across NGen image boundaries")]
        private object MethInvoke(Action method) => TubeBase.GD.MethInvoke(this, method);

        /// <summary>
        /// Executes the given method on the UI thread if required.
        /// </summary>
        private void _inv_butLiveViewWaitForManualDefectConfirmation()
        {
            if (InvokeRequired)
            {
                // Invoke is synchronous, so the worker thread waits until the UI thread has run
                // the call.
                Invoke(new Action(() => _inv_butLiveViewWaitForManualDefectConfirmation() ));
                return; // We are done, the method will be executed in the UI thread with the _inv_ wrapper
            }

            // This is the code to be executed on the UI thread
            butLiveViewWaitForManualDefectConfirmation();
        }

        /// <summary>
        /// Executes the given method on the UI thread if required.
        /// </summary>
        private void _inv_ShowImageInStrobeWindow(Native.ExclusiveNativeBuffer liveBuffer,
            Native.ExclusiveNativeBuffer defectBuffer,
            bool showDefect,
            int registrationX,
            int registrationY,
            int leftBound,
            int rightBound,
            int top,
            int defectTop,
            int showHeight,
            System.Windows.Media.PixelFormat liveImagePixelFormat,
            bool showLiveImage,
            TubeSystem.Objects.Orders.WasteInfo wasteInfo)
        {
            if (TubeBase.GD.Production.ShowLiveImages)
            {
                // The checks are repeated on the dispatcher thread because the method calls itself
                // again there. AllowShowImage may change between the two calls.
                if (strobeWindowWPF != null && AllowShowImage)
                {
                    // The WPF window has its own Dispatcher, so access is checked there and not
                    // through the WinForms InvokeRequired.
                    if(!strobeWindowWPF.Dispatcher.CheckAccess())
                    {
                        strobeWindowWPF.Dispatcher.Invoke((Action)delegate ()
                                                {
                                                    _inv_ShowImageInStrobeWindow(liveBuffer, defectBuffer, showDefect, registrationX, registrationY, leftBound, rightBound, top, defectTop,
                                                        showHeight, liveImagePixelFormat, showLiveImage, wasteInfo);
                                                }
                        );
                        // The worker thread blocks in Dispatcher.Invoke until the image is drawn.
                        // This keeps the native buffers in use until drawing is done.
                        return;
                    }
                    // This is the code to be executed on the UI thread
                    strobeWindowWPF.ShowWPFImage(liveBuffer, defectBuffer, showDefect, registrationX, registrationY, leftBound, rightBound, top, defectTop,
                        showHeight, liveImagePixelFormat, wasteInfo);
                }
            }
        }

        /// <summary>
        /// Executes the given method on the UI thread if required.
        /// </summary>
        private void _inv_WPFRotateLiveImage()
        {
            if (strobeWindowWPF != null)
            {
                if (InvokeRequired)
                {
                    Invoke(new Action(() => _inv_WPFRotateLiveImage() ));
                    return; // We are done, the method will be executed in the UI thread with the _inv_ wrapper
                }

                // This is the code to be executed on the UI thread
                var transform = TubeBase.GD.Settings.RotateLiveImage ? new System.Windows.Media.RotateTransform(180) as System.Windows.Media.Transform : null;
                strobeWindowWPF.Canvas_StrobeImage.LayoutTransform = transform;
                strobeWindowWPF.Canvas_StrobeDefectImage.LayoutTransform = transform;
                strobeWindowWPF.Canvas_ReferenceImage.LayoutTransform = transform;

                // The defect window is used without a null check. Only the strobe window is
                // checked above.
                defectWindowWPF.DefectImage.LayoutTransform = transform;
                defectWindowWPF.ReferenceImage.LayoutTransform = transform;
            }
        }

        /// <summary>
        /// Executes the given method on the UI thread if required.
        /// </summary>
        private void _inv_WPFShowDefectImage()
        {
            if (TubeBase.GD.Production.ShowDefectImages)
            {
                if (InvokeRequired)
                {
                    Invoke(new Action(() => _inv_WPFShowDefectImage() ));
                    return; // We are done, the method will be executed in the UI thread with the _inv_ wrapper
                }

                // This is the code to be executed on the UI thread
                defectWindowWPF.ShowDefectImage();
            }
        }

        /// <summary>
        /// Executes the given method on the UI thread if required.
        /// </summary>
        private void _inv_WPFClearDefectImage()
        {
            if (TubeBase.GD.Production.ShowDefectImages)
            {
                if (InvokeRequired)
                {
                    Invoke(new Action(() => _inv_WPFClearDefectImage() ));
                    return; // We are done, the method will be executed in the UI thread with the _inv_ wrapper
                }

                // This is the code to be executed on the UI thread
                defectWindowWPF.ClearDefectImage();
            }
        }

        /// <summary>
        /// Executes the given method on the UI thread if required.
        /// </summary>
        private void _inv_WPFShowAverageImage(Native.ExclusiveNativeBuffer aBuffer, int aColumnsInUse, int aRowsInUse)
        {
            // Returning early skips the thread hop completely when defect images are turned off.
            if (!TubeBase.GD.Production.ShowDefectImages)
                return;

            // If we are calling from other threads, we need to invoke the command
            if (InvokeRequired)
            {
                Invoke(new Action(() => _inv_WPFShowAverageImage(aBuffer, aColumnsInUse, aRowsInUse) ));
                return; // We are done, the method will be executed in the UI thread with the _inv_ wrapper
            }

            // This is the code to be executed on the UI thread
            liveAverageWindowWPF.ShowWPFImage(aBuffer, aColumnsInUse, aRowsInUse, System.Windows.Media.PixelFormats.Bgr32);
        }

        /// <summary>
        /// Executes the given method on the UI thread if required.
        /// </summary>
        private void _inv_ShowDefectQueue(bool navigateToLastRollMapPosition)
        {
            if (InvokeRequired)
            {
                // This goes through MethInvoke on TubeBase.GD, not through the form's Invoke.
                MethInvoke(new Action(() => _inv_ShowDefectQueue(navigateToLastRollMapPosition) ));
                return; // We are done, the method will be executed in the UI thread with the _inv_ wrapper
            }

            // This is the code to be executed on the UI thread
            ShowDefectQueue(navigateToLastRollMapPosition);
        }

        private void ShowDefectQueue(bool navigateToLastRollMapPosition)
        {
            if (IsDynamicRollMap)
            {
                CreateDynamicRollMapWindow();
                // Navigating to the last roll-map position happens only when the defect queue is
                // off, so the two views do not both take focus.
                if (!TubeBase.GD.Production.AllowDefectQueue && dynamicRollMapWindow != null && navigateToLastRollMapPosition)
                    dynamicRollMapWindow.NavigateToLastPosition(DefectsDataInstance);
            }

            if (TubeBase.GD.Production.AllowDefectQueue && TubeBase.GD.Production.InspectionEnabled)
            {
                // The placement queue uses the WPF window. Otherwise the WinForms queue is shown
                // from the current accumulated line count.
                if (TubeBase.GD.SystemSettings.DefectQueueConfiguration.UsePlacementQueue)
                {
                    if (wpfDefectQueueWindow != null)
                    {
                        wpfDefectQueueWindow.VisualRestore(true);
                    }
                }
                else if (defectQueueWindow != null)
                    defectQueueWindow.ShowQueue(TubeBase.GD.Statistic.AccumulatedLines0);
            }
        }

        /// <summary>
        /// Executes the given method on the UI thread if required.
        /// </summary>
        private void _inv_HideDefectQueue()
        {
            if (InvokeRequired)
            {
                MethInvoke(new Action(() => _inv_HideDefectQueue() ));
                return; // We are done, the method will be executed in the UI thread with the _inv_ wrapper
            }

            // This is the code to be executed on the UI thread
            HideDefectQueue();
        }

        private void HideDefectQueue()
        {
            // The dynamic roll map is released here, not hidden. ShowDefectQueue recreates it
            // through CreateDynamicRollMapWindow.
            if (IsDynamicRollMap && dynamicRollMapWindow != null)
            {
                dynamicRollMapWindow.Release();
            }
            if (TubeBase.GD.Production.AllowDefectQueue && defectQueueWindow != null)
            {
                defectQueueWindow.Hide();
            }
        }

        /// <summary>
        /// Executes the given method on the UI thread if required.
        /// </summary>
        private void _inv_ResetRepeatZoneLocation()
        {
            if (InvokeRequired)
            {
                MethInvoke(new Action(() => _inv_ResetRepeatZoneLocation() ));
                return; // We are done, the method will be executed in the UI thread with the _inv_ wrapper
            }

            // This is the code to be executed on the UI thread
            TubeBase.GD.Settings.RegistrationSampleZoneY = TubeBase.GD.Settings.RegistrationSampleZoneY - TubeBase.GD.Production.CameraRepeatY;
            TubeBase.GD.Production.CameraRepeatY = 0;
        }

        /// <summary>
        /// Executes the given method on the UI thread if required.
        /// </summary>
        private void _inv_RefreshReference()
        {
            if (InvokeRequired)
            {
                MethInvoke(new Action(() => _inv_RefreshReference() ));
                return; // We are done, the method will be executed in the UI thread with the _inv_ wrapper
            }

            // This is the code to be executed on the UI thread
            RefreshReferenceImageInTubeScanMain();
        }

        /// <summary>
        /// Executes the given method on the UI thread if required.
        /// </summary>
        private void _inv_SetNumberOfLanes()
        {
            if (InvokeRequired)
            {
                MethInvoke(new Action(() => _inv_SetNumberOfLanes() ));
                return; // We are done, the method will be executed in the UI thread with the _inv_ wrapper
            }

            // This is the code to be executed on the UI thread
            butSetNoOfLanes.Text = Convert.ToString(TubeBase.GD.Settings.NumberOfLanes);
        }

        /// <summary>
        /// Executes the given method on the UI thread if required.
        /// </summary>
        private void _inv_ShowNewReference()
        {
            if (InvokeRequired)
            {
                MethInvoke(new Action(() => _inv_ShowNewReference() ));
                return; // We are done, the method will be executed in the UI thread with the _inv_ wrapper
            }

            // This is the code to be executed on the UI thread
            ShowNewReference();
        }

        /// <summary>
        /// Executes the given method on the UI thread if required.
        /// </summary>
        private void _inv_ShowNothingToInspectDialogBox()
        {
            if (InvokeRequired)
            {
                MethInvoke(new Action(() => _inv_ShowNothingToInspectDialogBox() ));
                return; // We are done, the method will be executed in the UI thread with the _inv_ wrapper
            }

            // This is the code to be executed on the UI thread
            TubeBase.nqMessageBox.Show(TubeResources.UserMessages.NOTHING_TO_INSPECT, TubeBase.nqMessageBox.nqMessageBoxButtons.OK);
        }

        /// <summary>
        /// Executes the given method on the UI thread if required.
        /// </summary>
        private void _inv_ShowTotalCountWindow()
        {
            if (InvokeRequired)
            {
                MethInvoke(new Action(() => _inv_ShowTotalCountWindow() ));
                return; // We are done, the method will be executed in the UI thread with the _inv_ wrapper
            }

            // This is the code to be executed on the UI thread
            ShowTotalCountWindow();
        }

        /// <summary>
        /// Executes the given method on the UI thread if required.
        /// </summary>
        private void _inv_Statistic_NewStoreStripeStatisticEvent(long minTime, double averageTime, long maxTime)
        {
            // The diagnostic fields are skipped when the settings window cannot be updated. This
            // avoids a thread hop for values no one would see.
            if (settingsWindow.DiagnosisUpdateable)
            {
                if (InvokeRequired)
                {
                    MethInvoke(new Action( () => _inv_Statistic_NewStoreStripeStatisticEvent(minTime, averageTime, maxTime) ));
                    return; // We are done, the method will be executed in the UI thread with the _inv_ wrapper
                }

                // This is the code to be executed on the UI thread
                double minTimeInMicros = AuxiliaryFunctions.Convert.Time.FromTicksToMicroseconds(minTime);
                double averageTimeInMicros = AuxiliaryFunctions.Convert.Time.FromTicksToMicroseconds(averageTime);
                double maxTimeInMicros = AuxiliaryFunctions.Convert.Time.FromTicksToMicroseconds(maxTime);

                settingsWindow.tbxStripeTimeMin.Text = minTimeInMicros.ToString("0.0");
                settingsWindow.textBox_stripeTimeAverage.Text = averageTimeInMicros.ToString("0.0");
                settingsWindow.tbxStripeTimeMax.Text = maxTimeInMicros.ToString("0.0");
            }
        }

        /// <summary>
        /// Executes the given method on the UI thread if required.
        /// </summary>
        private void _inv_Statistic_NewGuiFrameTimeStatisticEvent(long minTime, double averageTime, long maxTime)
        {
            if (settingsWindow.DiagnosisUpdateable)
            {
                if (InvokeRequired)
                {
                    MethInvoke(new Action( () => _inv_Statistic_NewGuiFrameTimeStatisticEvent(minTime, averageTime, maxTime) ));
                    return; // We are done, the method will be executed in the UI thread with the _inv_ wrapper
                }

                // This is the code to be executed on the UI thread
                double minTimeInMicros = AuxiliaryFunctions.Convert.Time.FromTicksToMilliseconds(minTime);
                double averageTimeInMicros = AuxiliaryFunctions.Convert.Time.FromTicksToMilliseconds(averageTime);
                double maxTimeInMicros = AuxiliaryFunctions.Convert.Time.FromTicksToMilliseconds(maxTime);

                settingsWindow.tbxGUIFrameTimeMin.Text = minTimeInMicros.ToString("0.0");
                settingsWindow.textBox_GUIFrameTimeAverage.Text = averageTimeInMicros.ToString("0.0");
                settingsWindow.tbxGUIFrameTimeMax.Text = maxTimeInMicros.ToString("0.0");
            }
        }

        /// <summary>
        /// Executes the given method on the UI thread if required.
        /// </summary>
        private void _inv_Statistic_NewRegistrationHistogramMethodStatisticEvent(long minTime, double averageTime, long maxTime)
        {
            if (settingsWindow.DiagnosisUpdateable)
            {
                if (InvokeRequired)
                {
                    MethInvoke(new Action(() => _inv_Statistic_NewRegistrationHistogramMethodStatisticEvent(minTime, averageTime, maxTime) ));
                    return; // We are done, the method will be executed in the UI thread with the _inv_ wrapper
                }

                // This is the code to be executed on the UI thread
                double minTimeInMicros = AuxiliaryFunctions.Convert.Time.FromTicksToMicroseconds(minTime);
                double averageTimeInMicros = AuxiliaryFunctions.Convert.Time.FromTicksToMicroseconds(averageTime);
                double maxTimeInMicros = AuxiliaryFunctions.Convert.Time.FromTicksToMicroseconds(maxTime);

                settingsWindow.tbxHistogramTimeMin.Text = minTimeInMicros.ToString("0.0");
                settingsWindow.textBox_histogramTimeAverage.Text = averageTimeInMicros.ToString("0.0");
                settingsWindow.tbxHistogramTimeMax.Text = maxTimeInMicros.ToString("0.0");
            }
        }

        /// <summary>
        /// Executes the given method on the UI thread if required.
        /// </summary>
        private void _inv_Statistic_NewRegistrationNCCMethodStatisticEvent(long minTime, double averageTime, long maxTime)
        {
            if (settingsWindow.DiagnosisUpdateable)
            {
                if (InvokeRequired)
                {
                    MethInvoke(new Action(() => _inv_Statistic_NewRegistrationNCCMethodStatisticEvent(minTime, averageTime, maxTime) ));
                    return; // We are done, the method will be executed in the UI thread with the _inv_ wrapper
                }

                // This is the code to be executed on the UI thread
                double minTimeInMicros = AuxiliaryFunctions.Convert.Time.FromTicksToMicroseconds(minTime);
                double averageTimeInMicros = AuxiliaryFunctions.Convert.Time.FromTicksToMicroseconds(averageTime);
                double maxTimeInMicros = AuxiliaryFunctions.Convert.Time.FromTicksToMicroseconds(maxTime);

                settingsWindow.textBox_registrationFineTuningTimeMin.Text = minTimeInMicros.ToString("0.0");
                settingsWindow.textBox_registrationFineTuningTimeAverage.Text = averageTimeInMicros.ToString("0.0");
                settingsWindow.textBox_registrationFineTuningTimeMax.Text = maxTimeInMicros.ToString("0.0");
            }
        }

        /// <summary>
        /// Executes the given method on the UI thread if required.
        /// </summary>
        private void _inv_Statistic_NewInspectionStatisticEvent(long minTime, double averageTime, long maxTime)
        {
            if (settingsWindow.DiagnosisUpdateable)
            {
                if (InvokeRequired)
                {
                    MethInvoke( new Action( () => _inv_Statistic_NewInspectionStatisticEvent(minTime, averageTime, maxTime) ));
                    return; // We are done, the method will be executed in the UI thread with the _inv_ wrapper
                }

                // This is the code to be executed on the UI thread
                double minTimeInMicros = AuxiliaryFunctions.Convert.Time.FromTicksToMicroseconds(minTime);
                double averageTimeInMicros = AuxiliaryFunctions.Convert.Time.FromTicksToMicroseconds(averageTime);
                double maxTimeInMicros = AuxiliaryFunctions.Convert.Time.FromTicksToMicroseconds(maxTime);

                settingsWindow.textBox_InspectionMin.Text = minTimeInMicros.ToString("0.0");
                settingsWindow.textBox_InspectionAverage.Text = averageTimeInMicros.ToString("0.0");
                settingsWindow.textBox_InspectionMax.Text = maxTimeInMicros.ToString("0.0");
            }
        }

        /// <summary>
        /// Executes the given method on the UI thread if required.
        /// </summary>
        private void _inv_Statistic_NewProcessNewStripesStatisticEvent(long minTime, double averageTime, long maxTime)
        {
            if (settingsWindow.DiagnosisUpdateable)
            {
                if (InvokeRequired)
                {
                    MethInvoke(new Action(() => _inv_Statistic_NewProcessNewStripesStatisticEvent(minTime, averageTime, maxTime) ));
                    return; // We are done, the method will be executed in the UI thread with the _inv_ wrapper
                }

                // This is the code to be executed on the UI thread
                double minTimeInMicros = AuxiliaryFunctions.Convert.Time.FromTicksToMicroseconds(minTime);
                double averageTimeInMicros = AuxiliaryFunctions.Convert.Time.FromTicksToMicroseconds(averageTime);
                double maxTimeInMicros = AuxiliaryFunctions.Convert.Time.FromTicksToMicroseconds(maxTime);

                settingsWindow.tbxThreadFrametimeMin.Text = minTimeInMicros.ToString("0.0");
                settingsWindow.textBox_threadFrametimeAverage.Text = averageTimeInMicros.ToString("0.0");
                settingsWindow.tbxThreadFrametimeMax.Text = maxTimeInMicros.ToString("0.0");
            }
        }

        /// <summary>
        /// Executes the given method on the UI thread if required.
        /// </summary>
        private void _inv_Statistic_NewLineLagStatisticEvent(long minLineLag, double averageLineLag, long maxLineLag)
        {
            if (settingsWindow.DiagnosisUpdateable)
            {
                if (InvokeRequired)
                {
                    MethInvoke(new Action(() => _inv_Statistic_NewLineLagStatisticEvent(minLineLag, averageLineLag, maxLineLag) ));
                    return; // We are done, the method will be executed in the UI thread with the _inv_ wrapper
                }

                // This is the code to be executed on the UI thread
                double minLineLagInMM = TubeBase.GD.Settings.CameraResolution_mm * minLineLag;
                double averageLineLagInMM = TubeBase.GD.Settings.CameraResolution_mm * averageLineLag;
                double maxLineLagInMM = TubeBase.GD.Settings.CameraResolution_mm * maxLineLag;

                settingsWindow.textBox_lineLagMin.Text = minLineLagInMM.ToString("0.0");
                settingsWindow.textBox_lineLagAverage.Text = averageLineLagInMM.ToString("0.0");
                settingsWindow.textBox_lineLagMax.Text = maxLineLagInMM.ToString("0.0");
            }
        }

        /// <summary>
        /// Executes the given method on the UI thread if required.
        /// </summary>
        private void _inv_UpdateRegistrationText(TubeBase.sRegistration aRegistrationXY,
            TubeBase.sRegistration registrationFineTuningDeltaXY, double fineRegistrationPrecision)
        {
            if (settingsWindow.DiagnosisUpdateable)
            {
                if (InvokeRequired)
                {
                    MethInvoke(
                        new Action(() =>
                        _inv_UpdateRegistrationText(aRegistrationXY, registrationFineTuningDeltaXY, fineRegistrationPrecision) ));
                    return; // We are done, the method will be executed in the UI thread with the _inv_ wrapper
                }

                // This is the code to be executed on the UI thread
                settingsWindow.tbxRegistrationX.Text = aRegistrationXY.RegX.ToString();
                settingsWindow.tbxRegistrationY.Text = aRegistrationXY.RegY.ToString();
                settingsWindow.textBox_RegistrationFineTuningX.Text = registrationFineTuningDeltaXY.RegX.ToString();
                settingsWindow.textBox_RegistrationFineTuningY.Text = registrationFineTuningDeltaXY.RegY.ToString();
                // Precision is shown with three decimals, while the timing fields use one.
                settingsWindow.textBox_FineRegistrationPrecision.Text = fineRegistrationPrecision.ToString("0.000");
            }
        }

        #endregion
    }
}

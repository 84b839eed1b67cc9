using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

using AuxiliaryFunctions;
using System.Windows;
using System.Windows.Media;
using DomainObjects;
using TubeLog;
using System.ServiceModel;
using TubeContracts;
using PixelFormat = System.Windows.Media.PixelFormats;

using TubeUtilities;
using System.Runtime.InteropServices.ComTypes;
using Native;
using System.Windows.Media.Effects;
using TubeSystem.Objects.Orders;
using TubeBase;
using GConvert = System.Convert;
using System.Net.Sockets;
using TubeSystem;
using nqUtilities = TubeSystem.nqUtilities;
using DomainObjects.Inspection;
using TubeWpfControls.DefectQueue;
using TubeWpfControls;
using System.Runtime.CompilerServices;
using System.Windows.Threading;
using TubeAlgorithms;
using TubeHardware;

namespace TubeScan
{
    public partial class TubeScanMain : Form, nqIHardwareInfo
    {
        /// <summary>
        /// Redraws the last default-view snapshot and does nothing if none has been stored.
        /// isRestored is passed as true so ShowLiveImage draws it even while SuppressLiveImageView
        /// is set, and the afterglow stopwatch is stopped first.
        /// </summary>
        unsafe private void RestoreFromLiveImage()
        {
            if (lastDefaultView_stripedBitmapRingBufferSnapshot != null)
            {
                strobeWindowWPF.StopAfterGlowStopwatch();
                ShowLiveImage(lastDefaultView_stripedBitmapRingBufferSnapshot, null, false, lastDefaultView_firstLineToShow, lastDefaultView_heightToShow, true);
            }
        }

        /// <summary>
        /// Chooses the vertical window of the queued defect snapshot before drawing it. For
        /// example, with 20 extra lines and a corrected repeat height of 1000, rows 20 to 1019 are
        /// shown; in full-height mode every row in use is shown starting at row 0.
        /// </summary>
        unsafe private void ShowDefectQueueImage(Boolean isDefect, Int32 aRegX)
        {
            if (queueDefectImageSnapshot != null)
            {
                Int32 top, heightToShow;
                if (GD.Production.ShowLiveImagesInFullHeightDuringSpecialProcessBuffer)
                {
                    top = 0;
                    heightToShow = queueDefectImageSnapshot.RowsInUse;
                }
                else
                {
                    top = GD.Production.NumberOfVisibleExtraLinesBeforeAndAfterRepeat;
                    heightToShow = GD.Settings.CameraRepeatHeightCorrected_lines;
                }

                // The defect overlay is only requested when fine inspection runs and this entry is
                // a defect.
                Boolean showDefectBuffer = GD.Production.RunFineInspection && isDefect;
                // In foreground-map mode the feature map is always overlaid, whatever isDefect is.
                // It is read from the shadow or main buffer according to UseShadowBufferMinMax,
                // and its top offset is always the extra-line count, even when the live window
                // starts at 0.
                if (GD.Production.ShowInspectionForegroundMapInsteadOfDefectImageInLiveView)
                {                   
                    ShowDefectQueueImage(queueDefectImageSnapshot, UseShadowBufferMinMax ? GD.Memory.mFeatureMapByteShadow : GD.Memory.mFeatureMapByte,
                        true, aRegX, top, GD.Production.NumberOfVisibleExtraLinesBeforeAndAfterRepeat, heightToShow);
                }
                else
                {
                    // Otherwise the overlay comes from mDefectResult.R and uses the same top
                    // offset as the live window.
                    ShowDefectQueueImage(queueDefectImageSnapshot, GD.Memory.mDefectResult.R,
                        showDefectBuffer, aRegX, top, top, heightToShow);
                }
            }
        }
        /// <summary>
        /// Draws a queued defect with registration X taken from the queue entry rather than the
        /// current production value, passes showLiveImage as false, and then marks the window
        /// source as DefectQueue.
        /// </summary>
        unsafe private void ShowDefectQueueImage(ExclusiveNativeBuffer liveBuffer, ExclusiveNativeBuffer defectBuffer,
            Boolean showDefectBuffer, Int32 registrationX, Int32 top, Int32 defectTop, int heightToShow)
        {
            ShowImageInStrobeWindow(liveBuffer, defectBuffer, showDefectBuffer, registrationX, top, defectTop, heightToShow, false, null);
            lastStrobeWindowImageSource = StrobeWindowImageSource.DefectQueue;
        }

        /// <summary>
        /// Shows a defect picked from the rollmap. A null task is ignored and leaves
        /// lastRollMapFreezeTask unchanged.
        /// </summary>
        private void ShowRollmapDefectImage(ShowDefectImageTask task)
        {
            if (task != null)
            {
                // The configured percentage is turned into a fraction. For example, a setting of
                // 60 gives 0.6, and a task with RegQuality 0.5 then shows the reference image as
                // background because its live pixels are judged too poorly registered.
                Double minRegQualityPercentForLiveView = GD.SystemSettings.RollmapConfiguration.MinimumRegistrationQualityForLivePixelsShow / 100.0;
                var liveViewBackgroundBuffer = task.RegQuality < minRegQualityPercentForLiveView ? task.DefectImages.ReferenceImageBuffer : task.DefectImages.DefectImageBuffer;
                var defectBuffer = task.DefectImages.DefectMaskImageBuffer;
                // The whole background buffer is shown with no registration shift or top offset,
                // and the waste mask and repeat layout of the roll ticket go along for drawing.
                var heightToShow = liveViewBackgroundBuffer.RowsInUse;
                ShowImageInStrobeWindow(liveViewBackgroundBuffer, defectBuffer, true, 0, 0, 0, heightToShow, false, new WasteInfo()
                {
                    WasteMask = task.WasteMask,
                    RepeatConfig = task.RollTicket.RepeatConfig
                });
                lastRollMapFreezeTask = task;
                lastStrobeWindowImageSource = StrobeWindowImageSource.RollmapDefect;
            }
        }

        /// <summary>
        /// Draws the current live image unless live view is suppressed; a restored image is drawn
        /// even when suppressed. Registration X comes from the current production registration, and
        /// the defect top offset is always the extra-line count.
        /// </summary>
        unsafe private void ShowLiveImage(ExclusiveNativeBuffer liveBuffer, ExclusiveNativeBuffer defectBuffer,
            Boolean showDefectBuffer, Int32 top, int heightToShow, bool isRestored)
        {
            if (!(GD.Production.SuppressLiveImageView && !isRestored))
            {
                ShowImageInStrobeWindow(liveBuffer, defectBuffer, showDefectBuffer, GD.Production.RegistrationXY.RegX, top,
                    GD.Production.NumberOfVisibleExtraLinesBeforeAndAfterRepeat, heightToShow, true, null);
                lastStrobeWindowImageSource = StrobeWindowImageSource.LiveImage;
            }
        }

        //must be called on a foreground thread.
        unsafe private void ShowImageInStrobeWindow(ExclusiveNativeBuffer liveBuffer, ExclusiveNativeBuffer defectBuffer, Boolean showDefectBuffer,
            Int32 registrationX, Int32 top, Int32 defectTop, int showHeight, bool showLiveImage, WasteInfo wasteInfo)
        {
            // Forwards to the drawing routine with source X offsets of 0, the full used stripe
            // width and Bgr32 pixels. Drawing exceptions are logged and not rethrown.
            try
            {
                _inv_ShowImageInStrobeWindow(liveBuffer, defectBuffer, showDefectBuffer, registrationX, 0, 0, GD.Settings.StripeWidthTotalNumberOfUsedPixels, top, defectTop, showHeight, PixelFormat.Bgr32, showLiveImage, wasteInfo);
            }
            catch (Exception e)
            {
                nqLog.LogException(e);
            }
            // Raised after the try block, so listeners get the completion event whether drawing
            // succeeded or failed.
            GD.SystemProvider.RaiseStrobeWindowUpdateCompletedEvent();
        }

        // This method handles the results of the (Auto) Matrix Detection.
        // It may be called from a worker thread or a foreground thread.
        unsafe private void HandleAutoMatrixDetectionResult(nqZoneProcessing.AutoMatrixDetectionAsyncTaskResult result, bool handleShowNewReferenceFlag = false)
        {
            if (result != null)
            {
                // Invoke blocks the calling worker until the same call has run on the form thread,
                // so the shared production state below is only changed on the UI thread.
                if (InvokeRequired)
                {
                    this.Invoke(new Action(() => HandleAutoMatrixDetectionResult(result, handleShowNewReferenceFlag)));
                    return;
                }

                bool keepControlPanelDisabled = false;

                // A null success value means label top correction was not attempted, so nothing is
                // changed or logged.
                if (result.LabelTopCorrectionSucceeded != null)
                {
                    if (result.LabelTopCorrectionSucceeded.Value)
                    {
                        // The detected label top becomes the new repeat Y, and the shift is marked
                        // as pending. While the machine is running the control panel stays
                        // disabled; it is only re-enabled at the end when the machine is stopped.
                        GD.Production.CameraRepeatY = result.LabelTopPosition;
                        pendingLabelTopShift = true;
                        TakeNewReference = true; // in Runmode, need to take new reference on inspection start
                        keepControlPanelDisabled = !GD.Production.MachineStopped;
                    }
                    else
                    {
                        nqLog.LogError("Label top detection failed!");
                    }
                }

                // A failed or skipped lane detection leaves the lanes untouched and logs nothing.
                if (result.LaneDetectionSucceeded != null)
                {
                    if (result.LaneDetectionSucceeded.Value)
                    {
                        RenewLanes(result.LaneDividerPositions); // must update this.lanes, this.lanesShadow and then GD.ExecutionReadyLanes
                        RefreshLaneDividers(true);
                    }
                }

                // pendingLabelTopShift may also be set by an earlier result. In that case the new
                // reference is not shown, because the reference still has to be retaken at the
                // corrected position.
                if (handleShowNewReferenceFlag)
                {
                    showNewReference = !pendingLabelTopShift; // show unless we have a correction to be shifted in
                }

                if (!keepControlPanelDisabled)
                {
                    _inv_SetControlPanelEnabledState(true);    
                }            
            }
        }

        /// <summary>
        /// Returns the repeat zone to Y 0. When asked, it first moves the registration sample zone
        /// by the same amount. For example, sample Y 300 with repeat Y 50 becomes sample Y 250, so
        /// the sample zone keeps its place relative to the image while the repeat offset is
        /// cleared.
        /// </summary>
        unsafe private void ResetRepeatZoneLocation(Boolean doMoveRegistrationZone)
        {
            if (doMoveRegistrationZone)
            {
                GD.Settings.RegistrationSampleZoneY -= GD.Production.CameraRepeatY;
            }
            GD.Production.CameraRepeatY = 0;
        }

        /// <summary>
        /// Returns false at once when distance monitoring is off. Otherwise it either repeats a
        /// measurement against the previous repeat or takes a new one and outputs it.
        /// </summary>
        unsafe private Boolean DistanceMeasurement(ExclusiveNativeSnapshootBuffer liveImage,
            Int32 repeatCount, Int64 topLinePrev, Int32 registrationXPrev, Int32 registrationX,
            Int32 registrationY, Boolean rotate, Boolean doRemeasure, Int64 aPosIndex, Double aRegQuality, bool isInspectionDefect, bool isSkippable
            )
        {            
            if (distanceMonitoring.Enabled == false) return false;

            // Re-measuring needs a previous top line. A negative topLinePrev falls through to a
            // fresh measurement instead.
            if (doRemeasure && topLinePrev >= 0)
            {
                // Takes a snapshot of the ring buffer at the previous repeat's top line with the
                // same row count as the current image, so both images cover matching areas for
                // ReMeasure.
                ExclusiveNativeSnapshootBuffer measureImage_Prev =
                         GD.Memory.StripedBitmapRingBuffer.CreateCircularSnapShot((Int32)topLinePrev, liveImage.RowsInUse);
                
                return distanceMonitoring.ReMeasure(measureImage_Prev, liveImage, registrationXPrev, registrationX, rotate);
            }
            else
            {
                // Defects in the results window are unhidden before each fresh measurement, and
                // true is returned only when DoMeasure produced results that were then output.
                measurementResultsWindow.HideDefects = false;
                nqDistanceMonitoringZone.MeasurementResult[] results = distanceMonitoring.DoMeasure(liveImage, repeatCount, registrationX, rotate);
                if (results != null)
                {
                    OutputMeasurementResult(results, liveImage.Height, GD.Statistic.AccumulatedLines0, liveImage.TopLine,
                        registrationX, registrationY, aRegQuality, aPosIndex, isInspectionDefect, repeatCount, isSkippable
                        );
                    return true;
                }
                return false;
            }
        }

        internal void GenerateMinMaxImagesAndInspectionZonesThreadStop(int aThreadId, nqTemplateGeneratorResult aThreadResult)
        {
            try
            {
                // Decremented before anything else, even for a null result, so that it balances
                // the Increment done in the worker body, including the worker that found another
                // run active and returned null.
                Interlocked.Decrement(ref threadMinMaxCheck);
                
                if (aThreadResult == null)
                    return;
                // The zones were written to whichever buffer the worker was told to use. The
                // nothing-to-inspect check is skipped for a buffer with no rows or columns in use,
                // because the scan would report such a buffer as empty.
                if (aThreadResult.NewInspectionZonesReady)
                {
                    Boolean inspectionZonesContainsZeros = aThreadResult.NewInspectionZonesUseShadowBuffer;
                    var buffer = inspectionZonesContainsZeros ? GD.Memory.mInspectionZonesShadow : GD.Memory.mInspectionZones;

                    if (buffer.ColumnsInUse > 0 && buffer.RowsInUse > 0 &&
                        CheckIfNothingToInspect(buffer))
                    {
                        _inv_ShowNothingToInspectDialogBox();
                    }
                    // Flipping the flag switches readers to the freshly built buffer. The ready
                    // flag stays false if inspection was switched off while the worker ran.
                    UseShadowBufferInspectionZones = inspectionZonesContainsZeros;
                    NewInspectionZonesReady = true;
                    NewInspectionZonesLanes = aThreadResult.NewInspectionZonesLanes;
                    inspectionZonesBuffersReady = GD.Production.InspectionEnabled; //only if inspection is active                  
                }
                // Min/max results are swapped in the same way: the ready flag follows the current
                // inspection state, and UseShadowBufferMinMax switches to the buffer that was just
                // filled.
                if (aThreadResult.NewMinMaxReady)
                {
                    Boolean minMaxContainsZeros = aThreadResult.NewMinMaxUseShadowBuffer;
                    minMaxBuffersReady = GD.Production.InspectionEnabled; //only if inspection is active                    
                    DebugOutput.DebugShadowEvent(minMaxContainsZeros);
                    UseShadowBufferMinMax = minMaxContainsZeros;
                }
                // The UI part runs through the captured synchronization context if there is one
                // and is called directly otherwise. The called method marshals to the form thread
                // itself whenever that is needed.
                if (SynchronizationContext.Current != null)
                {
                    SynchronizationContext.Current.Send((state) => _GenerateMinMaxImagesAndInspectionZonesThreadStop(), null);
                }
                else
                {
                    _GenerateMinMaxImagesAndInspectionZonesThreadStop();
                }
            }
            catch
            {
                // just swallow anything, since we do not want to break the Thread stop mechanism
            }
        }

        /// <summary>
        /// Re-enables the control panel and sets the inspection button to the current enabled
        /// status once templates are done. It then reports inspection as active through the master
        /// camera's I2C interface. It undoes what
        /// _GenerateMinMaxImagesAndInspectionZonesThreadStart disabled.
        /// </summary>
        internal void _GenerateMinMaxImagesAndInspectionZonesThreadStop()
        {
            try
            {
                if (this.InvokeRequired)
                {
                    this.Invoke(new Action(() => _GenerateMinMaxImagesAndInspectionZonesThreadStop()), null);
                    return;
                }
                _inv_SetControlPanelEnabledState(true);

                // enable inspection button after complete calculation
                button_Inspection.Enabled = CurrentInspectionEnabledStatus;
                var im = mEyeThreadClassObject.MasterCamera.I2C;
                im.SetInspectionActiveIO(true);

            }
            catch
            {
                // just swallow anything, since we do not want to break the Thread stop mechanism
            }
        }

        /// <summary>
        /// Disables the inspection button for the length of the template generation. The control
        /// panel is also disabled, but only when auto matrix detection is enabled.
        /// </summary>
        internal void _GenerateMinMaxImagesAndInspectionZonesThreadStart()
        {
            try
            {
                if (this.InvokeRequired)
                {
                    this.Invoke(new Action(() => _GenerateMinMaxImagesAndInspectionZonesThreadStart()), null);
                    return;
                }

                button_Inspection.Enabled = false;
                if (GD.Production.ZoneProcessing.AutoMatrixDetectionEnabled)
                {
                    _inv_SetControlPanelEnabledState(false); // Set this only if Auto Matrix Detection will likely be performed 
                }
            }
            catch
            {
                // just swallow anything, since we do not want to break the Thread start mechanism
            }
        }

        /// <summary>
        /// Rebuilds the registration data from mReference, so mReference must already hold the new
        /// reference. It sizes the dynamic registration arrays to the repeat height, takes the
        /// reference histogram over the configured X window, loads the NCC template at the
        /// registration sample zone, and then recreates the distance monitoring zones.
        /// </summary>
        private void CreateNewReferenceTemplateImages()
        {
            GD.Production.CreateDynRegistrationY(GD.Settings.CameraRepeatHeightCorrected_lines);
            GD.Production.CreateDynBestMatchX();

            nqCalc.CalculateHistogramOnReference(GD.Memory.mReference,
               GD.Settings.HistogramX, GD.Settings.HistogramW, GD.Settings.CameraRepeatHeightCorrected_lines, 255,
               GD.Production.HistogramRefXData,
               GD.Production.HistogramRefYData,
               GD.Production.NumberOfVisibleExtraLinesBeforeAndAfterRepeat
               );

            fastNcc64x64.SetupTemplateImage(
                GD.Memory.mReference,
                GD.Settings.RegistrationSampleZoneX,
                GD.Settings.RegistrationSampleZoneY
                );           

            CreateDistanceMonitoringZones();
        }

        /// <summary>
        /// Runs auto matrix detection synchronously, in contrast to StartAutoMatrixDetection. The
        /// scale width is set before detection runs. The panel is disabled here and re-enabled by
        /// the result handler unless a running machine needs it kept disabled.
        /// </summary>
        private void RunCompleteAutoMatrixDetection()
        {
            nqZoneProcessing zoneProcessing = GD.Production.ZoneProcessing;

            if (!zoneProcessing.Enabled)
                return;

            GD.Settings.UserControlWindowScaleWidth = (Single)(pictureBox_ReferenceImage.Width) / GD.Settings.StripeWidthTotalNumberOfUsedPixels;
            var sw = new Stopwatch();
            
            _inv_SetControlPanelEnabledState(false);
            
            sw.Start();

            var autoDetectionResult = zoneProcessing.RunAutoMatrixDetection(new nqZoneProcessing.AutoMatrixDetectionAsyncTaskArguments()
            {
                DoLabelTopCorrection = DoLabelTopCorrection,
                DoLaneDetection = DoLaneDetection,

            });

            HandleAutoMatrixDetectionResult(autoDetectionResult);

            InternalTrace.WriteLine("Zone processing required {0} ms", sw.Elapsed.TotalMilliseconds);
        }

        /// <summary>
        /// Starts detection in the background; its result is expected to come back through
        /// HandleAutoMatrixDetectionResult. Label top correction is requested only if the setting
        /// allows it for unchanged new references, the caller permits it, and no earlier correction
        /// is still waiting to be shifted in.
        /// </summary>
        private void StartAutoMatrixDetection(bool allowLabelTopCorrectionOnNewReferenceImage)
        {
            nqZoneProcessing zoneProcessing = GD.Production.ZoneProcessing;

            if (!zoneProcessing.Enabled)
                return;

            if (GD.SystemSettings.ZoneProcessingConfiguration.AutoMatrixDetectionSettings.LabelTopCorrectionOnEachUnchangedNewReferenceImage && allowLabelTopCorrectionOnNewReferenceImage && !pendingLabelTopShift)
            {
                labelTopCorrectionRequested = true;
            }

            GD.Settings.UserControlWindowScaleWidth = (Single)(pictureBox_ReferenceImage.Width) / GD.Settings.StripeWidthTotalNumberOfUsedPixels;

            var autoMatrixDetectionAsyncTaskArguments = new nqZoneProcessing.AutoMatrixDetectionAsyncTaskArguments()
            {
                DoLabelTopCorrection = DoLabelTopCorrection,
                DoLaneDetection = DoLaneDetection,
            };

            // Any pending shift is cleared before the new run, since a new label top result will
            // replace it.
            pendingLabelTopShift = false;

            _inv_SetControlPanelEnabledState(false);

            zoneProcessing.StartAutoMatrixDetectionAsync(autoMatrixDetectionAsyncTaskArguments);

            // The request flags are cleared only after the argument object has been built from
            // DoLabelTopCorrection and DoLaneDetection and the run has been started.
            labelTopCorrectionRequested = false;
            laneDetectionRequested = false;
        }

        /// <summary>
        /// Worker body for coarse inspection. It computes min/max tolerance images and/or
        /// inspection zones from mReferenceClone into the buffers named by the input.
        /// </summary>
        unsafe private nqTemplateGeneratorResult Thread_CoarseMainGenerateMinMaxImagesAndInspectionZones(int aThreadId, Object obj)
        {
            int threadID = aThreadId;
            nqLog.LogInfo("New GenerateMinMaxImagesAndInspectionZones for coarse inspection thread with sequency ID {0} is started.", threadID);

            nqTemplateGeneratorResult result = new nqTemplateGeneratorResult();
            try
            {
                // A second concurrent run returns null without touching any buffer. Its stop
                // callback still decrements the counter.
                if (Interlocked.Increment(ref threadMinMaxCheck) > 1)
                {
                    nqLog.LogWarning("More than one execution thread of Thread_CoraseMainGenerateMinMaxImagesAndInspectionZones started. " +
                        "This instance is terminated gracefully.");
                    return null;
                }
                nqTemplateGeneratorInput tgi = (nqTemplateGeneratorInput)obj;
                Boolean paramMinMax = tgi.CalculateMinMaxTemplates;
                Boolean paramInspZones = tgi.CalculateInspectionZonesTemplates;
                Boolean calculateMinMaxUseShadowBuffer = tgi.CalculateMinMaxUseShadowBuffer;
                Boolean calculateInspectionZonesUseShadowBuffer = tgi.CalculateInspectionZonesUseShadowBuffer;
                
                LANEstruc[] lanes = tgi.Lanes;
                
                result.testValues = new int[] { 3, 4 };

                // Min/max is first computed per channel into the temporary buffers using the grid
                // size and the light and color tolerances. The minimum is then eroded and the
                // maximum dilated into the target buffers, which widens the accepted range around
                // edges.
                if(paramMinMax == true)
                {
                    var minBuffer = calculateMinMaxUseShadowBuffer ? GD.Memory.mMinRefGrRGBShadow : GD.Memory.mMinRefGrRGB;
                    var maxBuffer = calculateMinMaxUseShadowBuffer ? GD.Memory.mMaxRefGrRGBShadow : GD.Memory.mMaxRefGrRGB;

                    nqCalc.CalculateMinMaxOnCurrentBufferChannels(
                        GD.Memory.mReferenceClone,
                        GD.Memory.mMinRefGrRGBTmp,
                        GD.Memory.mMaxRefGrRGBTmp,
                        GD.Settings.DefectInspectionSetting.GridX,
                        GD.Settings.DefectInspectionSetting.GridY,
                        GD.Settings.LightInspectionSetting.LightToleranceRed,
                        GD.Settings.LightInspectionSetting.LightToleranceGreen,
                        GD.Settings.LightInspectionSetting.LightToleranceBlue,
                        true,
                        GD.Settings.ColorInspectionSetting.ColorToleranceRed,
                        GD.Settings.ColorInspectionSetting.ColorToleranceGreen,
                        GD.Settings.ColorInspectionSetting.ColorToleranceBlue
                        );
                    
                    nqMorph.ErodeRawRGBChannels(GD.Memory.mMinRefGrRGBTmp, minBuffer);
                    nqMorph.DilateRawRGBChannels(GD.Memory.mMaxRefGrRGBTmp, maxBuffer);
                    
                    if (GD.Settings.GenerateDebugImages)
                    {
                        nqUtilities.SaveRGBBuffers(
                            minBuffer,
                            nqDirectory.pathDebug,
                            nqFile.MinRedFileName,
                            nqFile.MinGreenFileName,
                            nqFile.MinBlueFileName);
                        nqUtilities.SaveRGBBuffers(
                            maxBuffer,
                            nqDirectory.pathDebug,
                            nqFile.MaxRedFileName,
                            nqFile.MaxGreenFileName,
                            nqFile.MaxBlueFileName);
                    }

                    result.NewMinMaxReady = true;
                    result.NewMinMaxUseShadowBuffer = calculateMinMaxUseShadowBuffer;
                }

                // The zone size is taken from the rows and columns of the temporary min buffer, so
                // that buffer must already have its size even when min/max was not recalculated in
                // this run.
                if (paramInspZones == true)
                {
                    var buffer = calculateInspectionZonesUseShadowBuffer ? GD.Memory.mInspectionZonesShadow : GD.Memory.mInspectionZones;
                    var laneareas = calculateInspectionZonesUseShadowBuffer ? GD.Memory.mLaneAreasShadow : GD.Memory.mLaneAreas;

                    nqCalc.CalculateInspectionZones(buffer, laneareas, GD.Memory.mMinRefGrRGBTmp.RowsInUse,
                        GD.Memory.mMinRefGrRGBTmp.ColumnsInUse,
                        GD.Settings.ImagesPerLane,
                        GD.Settings.NumberOfLanes,
                        GD.Settings.DefectInspectionSetting.GridX,
                        GD.Settings.UserControlWindowScaleWidth,
                        lanes);
                    
                    // Zones are rotated to match a rotated live image, so zone pixels line up with
                    // the pixels being inspected.
                    if (GD.Settings.RotateLiveImage)
                    {
                        nqCalc.RotateInspectionZones(buffer);
                    }
                    
                    if (GD.Settings.GenerateDebugImages)
                    {
                        nqUtilities.SaveBuffer(
                            buffer,
                            nqDirectory.pathDebug,
                            nqFile.GetInspectionZonesFileName(GD.Production.RunCoarseInspection, GD.Production.RunFineInspection));
                    }

                    result.NewInspectionZonesReady = true;
                    result.NewInspectionZonesLanes = lanes;
                    result.NewInspectionZonesUseShadowBuffer = calculateInspectionZonesUseShadowBuffer;
                }
                return result;
            }
            catch (Exception e)
            {
                // On failure the partly filled result is returned with Failed set, and handling of
                // the exception is posted to the current synchronization context.
                result.Failed = true;
                nqLog.LogException(e);
                var currentThreadName = Thread.CurrentThread.Name;
                SynchronizationContext.Current.Post(state => nqExceptionHandler.HandleExceptionWithID(currentThreadName, e, threadID), null);
                return result;
            }
            finally
            {
                nqLog.LogInfo("New GenerateMinMaxImagesAndInspectionZones for coarse inspection thread with sequency ID {0} is finished.", threadID);
            }

        }

        /// <summary>
        /// Worker body for fine inspection, guarded by the same counter as the coarse body. The
        /// generation is done by fineInspection, which fills the result passed to it; the Sobel
        /// option is always off.
        /// </summary>
        unsafe private nqTemplateGeneratorResult Thread_FineMainGenerateMinMaxImagesAndInspectionZones(int aThreadId, Object obj)
        {
            int threadID = aThreadId;
            nqLog.LogInfo("New GenerateMinMaxImagesAndInspectionZones " +
                "for fine inspection thread with sequency ID {0} is started.", threadID);
            nqTemplateGeneratorResult result = new nqTemplateGeneratorResult();
            try
            {
                Boolean paramSobel = false;
                if (Interlocked.Increment(ref threadMinMaxCheck) > 1)
                {
                    nqLog.LogWarning("More than one execution thread of Thread_FineMainGenerateMinMaxImagesAndInspectionZones started. " +
                        "This instance is terminated gracefully.");
                    return null;
                }
                nqTemplateGeneratorInput tgi = (nqTemplateGeneratorInput)obj;
                Boolean paramMinMax = tgi.CalculateMinMaxTemplates;
                Boolean paramInspZones = tgi.CalculateInspectionZonesTemplates;
                Boolean calculateMinMaxUseShadowBuffer = tgi.CalculateMinMaxUseShadowBuffer;
                Boolean calculateInspectionZonesUseShadowBuffer = tgi.CalculateInspectionZonesUseShadowBuffer;
                LANEstruc[] lanes = tgi.Lanes;
                result.testValues = new int[] { 3, 4 };

                // With multiple zone processing, the secondary and matrix inspection zones are
                // passed as well as the exclusion regions.
                if (GD.SystemSettings.ZoneProcessingConfiguration.MultipleZoneProcessingEnabled)
                {
                    fineInspection.Signed_GenerateMinMaxImagesAndInspectionZonesMultipleZones(paramSobel, paramMinMax,
                    paramInspZones, GD.Settings.ExclusionRegions, GD.Settings.SecondaryInspectionZones, GD.Settings.MatrixInspectionZones, lanes,
                    calculateMinMaxUseShadowBuffer, calculateInspectionZonesUseShadowBuffer, result);
                }
                else
                {
                    fineInspection.Signed_GenerateMinMaxImagesAndInspectionZones(paramSobel, paramMinMax,
                        paramInspZones, GD.Settings.ExclusionRegions, lanes,
                        calculateMinMaxUseShadowBuffer, calculateInspectionZonesUseShadowBuffer, result);
                }
                
                return result;
            }
            catch (Exception e)
            {
                result.Failed = true;
                nqLog.LogException(e);
                var currentThreadName = Thread.CurrentThread.Name;
                SynchronizationContext.Current.Post(state => nqExceptionHandler.HandleExceptionWithID(currentThreadName, e, threadID), null);
                return result;
            }
            finally
            {
                nqLog.LogInfo("New GenerateMinMaxImagesAndInspectionZones for fine inspection thread with sequency ID {0} is finished.", threadID);
            }
        }

        /// <summary>
        /// Returns true when no pixel has any of its low 24 bits set, and stops at the first pixel
        /// that does. For example, 0xFF000000 counts as empty and 0x00000001 does not. A buffer
        /// with no height or width also returns true, which is why the caller checks the size
        /// first.
        /// </summary>
        unsafe private Boolean CheckIfNothingToInspect(ExclusiveNativeBuffer inspectionZonesBuffer)
        {
            Boolean nothingToInspect = true;
            // The buffer is locked for the whole scan, and the raw pointer is only used between
            // Lock and Unlock.
            inspectionZonesBuffer.Lock();
            IntPtr ptr = inspectionZonesBuffer.MemoryPtr;
            UInt32* zonePixels = (UInt32*)ptr.ToPointer();
            for (int h = 0; (h < inspectionZonesBuffer.Height) && nothingToInspect; h++)
            {
                for (int w = 0; (w < inspectionZonesBuffer.Width) && nothingToInspect; w++)
                {
                    nothingToInspect = ((*zonePixels) & 0x00ffffff) == 0x00000000;
                    zonePixels++;
                }
            }
            inspectionZonesBuffer.Unlock();
            return nothingToInspect;
        }

        /// <summary>
        /// Marshals to the form thread, then turns inspection off and clears the reference flags,
        /// sync correction, shape panels and zone panels. The discard event is raised only after
        /// all of this.
        /// </summary>
        private void DiscardReferenceImage()
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new Action(() => DiscardReferenceImage()), null);
                return;
            }

            DeactivateInspection(false, true);
            GD.Production.ReferenceImagePresent = false;
            GD.Production.ReplaceLiveViewByReferenceImage = false;
            SetSyncCorrection(false, false);
            HandleBackgroundImage();
            nqShapeManager1.DeleteAllShapePanels();
            panel_HistogramZone.Visible = false;
            panel_RegistrationSampleZone.Visible = false;

            // Raise Event: New reference flag reseted; this signal is from automatic or manual program reset
            GD.SystemProvider.RaiseDiscardReferenceImageSequenceEvent();
        }

        private void DiscardReferenceImageSequence()
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new Action(() => DiscardReferenceImageSequence()), null);
                return;
            }

            // The sequence state is reset under the lock so that code taking the same lock never
            // sees a half-reset sequence. TakeNewReferenceImageSequence goes back to true only in
            // continuous mode.
            lock (takeNewReferenceImageSequenceLockObject)
            {
                IsLedCodeWithinLinesRecentlyFound = false;
                GD.TCProduction.TakeNewReferenceImageSequence = GD.TCProduction.IsContinuousTakeNewReferenceImageSequence;
                GD.TCProduction.ResetReferenceImageSequenceLength();
                GD.TCProduction.ResetNumberOfReferenceImagesTakenSinceLastProgramReset();

                sequence_StripedBitmapRingBufferSnapshot_TopLine_Repeat = 0;
                sequence_StripedBitmapRingBufferSnapshot_TopLine_LedCode = 0;
                sequence_RowsInUse = 0;
            }
        }

        /// <summary>
        /// Turns inspection on and either starts template generation in the background or, when
        /// calculation is not allowed now, sets flags so generation happens later.
        /// </summary>
        private void ActivateInspection(Boolean disableInspectionButton = false)
        {
            button_Inspection.Image = TubeScan.Properties.Resources.button_label_on;

            GD.Production.qDefects.SignalDurationTime_ms = GD.Settings.AlarmSignalDuration_ms;
            GD.Production.InspectionEnabled = true;
            clearDefectBuffers = true;            
            
            if (canDoCalculationMinMaxImagesOrInspectionZones)
            {
                // The worker targets the buffers that are not in use, so inspection keeps reading
                // the current templates until ThreadStop swaps them. The lanes are deep-copied so
                // later edits do not change the worker's input.
                nqTemplateGeneratorInput tgi = new nqTemplateGeneratorInput()
                {
                    CalculateMinMaxTemplates = true,
                    CalculateInspectionZonesTemplates = true,
                    CalculateMinMaxUseShadowBuffer = !UseShadowBufferMinMax,
                    CalculateInspectionZonesUseShadowBuffer = !UseShadowBufferInspectionZones,
                    Lanes = GD.Settings.GetDeepLanesCopy()
                };

                // The UI is disabled and mReference is cloned before the thread starts. The worker
                // reads only the clone, so a later change to mReference does not disturb a run in
                // progress.
                _GenerateMinMaxImagesAndInspectionZonesThreadStart();
                ExclusiveNativeBuffer.CloneData(GD.Memory.mReference, GD.Memory.mReferenceClone);
                // The factory follows the inspection mode, and both factories use the same stop
                // callback.
                nqBaseThread thread = GD.Production.RunCoarseInspection
                    ? (nqBaseThread)nqCoarseInspectionGenerateMinMaxImagesAndInspectionZonesThreadFactory.Instance.CreateThread<nqTemplateGeneratorResult>(
                        Thread_CoarseMainGenerateMinMaxImagesAndInspectionZones, tgi, GenerateMinMaxImagesAndInspectionZonesThreadStop)
                    : (nqBaseThread)nqFineInspectionGenerateMinMaxImagesAndInspectionZonesThreadFactory.Instance.CreateThread<nqTemplateGeneratorResult>(
                        Thread_FineMainGenerateMinMaxImagesAndInspectionZones, tgi, GenerateMinMaxImagesAndInspectionZonesThreadStop);

                thread.Start();
            }
            else
            {
                generateMinMaxImages = true;
                generateInspectionZones = true;
            }

            // The separate defect window is cleared and shown only in coarse inspection.
            if (GD.Production.RunCoarseInspection)
            {
                _inv_WPFClearDefectImage();
                defectWindowWPF.Show();
            }
            // Repeat zone, registration zone and lane controls are locked while inspection runs.
            panel_RepeatZone.Enabled = false;
            panel_RegistrationSampleZone.Enabled = false;
            LaneControlsSetEnabledState(false);
            if (IsDynamicRollMap && dynamicRollMapWindow != null)
            {
                // Calling from main thread!
                dynamicRollMapWindow.VisualRestore();
            }
            if (GD.Production.ShowGraphicalPlacementQueue && wpfDefectQueueWindow != null)
            {
                wpfDefectQueueWindow.VisualRestore(false);
            }

            // start
            distanceMonitoring.Start();
            // Measurement results are drawn on the reference image when the results window opens.
            ShowMeasurementResults(true);
        }

        /// <summary>
        /// Opens the measurement results window. It returns early when distance monitoring is off,
        /// the window is already visible, or no measurement zones are set up.
        /// </summary>
        private void ShowMeasurementResults(bool drawMeasurementDataOnReferenceImage)
        {
            if (distanceMonitoring.Enabled==false) return;

            // draw Measurement label
            List<MeasurementData> measurementData = GD.Settings.mMeasurementSettings.MeasurementZones;
            if (measurementResultsWindow.Visible || measurementData == null || measurementData.Count < 1)
            {
                return;
            }

            measurementResultsWindow.Enable(this);

            if (drawMeasurementDataOnReferenceImage) RefreshMeasurementData();
        }
    }
}

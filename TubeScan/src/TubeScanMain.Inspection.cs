using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.ServiceModel;
using System.Threading;
using System.Timers;
using System.Windows.Forms;
using TubeAlgorithms;
using TubeBase;
using TubeBase.ImageProcessing;
using static TubeBase.SequentialTasks;
using TubeBase.SystemQueues;
using TubeContracts;
using TubeForms;
using TubeHardware;
using TubeLog;
using TubeRecorder;
using TubeRollHistory;
using TubeScan.Properties;
using TubeSpeedAlgorithms;
using TubeStorage;
using TubeSystem;
using nqUtilities = TubeSystem.nqUtilities;
using TubeSystem.Objects;
using TubeWpfControls;

namespace TubeScan
{
    /// <summary>
    /// Scanner main window is that window where normally the user watches the reflection scanner and where job control happens.
    /// </summary>
    public partial class TubeScanMain : Form, nqIHardwareInfo
    {
        #region private functions

        private void DeactivateInspection(bool userButtonPressed, bool disableInspectionButton = false)
        {
            // Marshals the call onto the UI thread because the body touches WinForms controls; the
            // caller returns at once after the synchronous Invoke.
            if (InvokeRequired)
            {
                Invoke(new Action(() => DeactivateInspection(userButtonPressed, disableInspectionButton)));
                return;
            }

            // Distance monitoring is stopped only when it was running, and the results window is
            // disabled with it so it shows no stale measurements.
            if (distanceMonitoring.Enabled)
            {
                distanceMonitoring.Stop();

                if (measurementResultsWindow != null)
                    measurementResultsWindow.Disable();
            }

            // The WPF defect window has its own dispatcher, so hiding it from another thread is
            // queued asynchronously instead of called directly.
            if (defectWindowWPF.Dispatcher.CheckAccess())
                defectWindowWPF.Hide();
            else
            {
                defectWindowWPF.Dispatcher.BeginInvoke(
                    new Action(() => defectWindowWPF.Hide()));
            }

            // The inspection button is greyed out on request, or when neither coarse nor fine
            // inspection is configured, so it cannot be re-enabled with nothing to run.
            if (disableInspectionButton || (!GD.Production.RunCoarseInspection && !GD.Production.RunFineInspection))
                button_Inspection.Enabled = false;
            
            button_Inspection.Image = Resources.button_label_off;
            
            // Switch off the defect detection laser with the next pulse (async)
            if (mEyeThreadClassObject != null)
                mEyeThreadClassObject.MasterCamera.I2C.ResetInspectionActiveIO(true);

            GD.Production.InspectionEnabled = false;
            // The buffer-ready flags are reset so that inspection cannot resume on references
            // built before this stop; they must be cleared before the queues are emptied.
            minMaxBuffersReady = false;
            inspectionZonesBuffersReady = false;
            // Keeps the permission to recalculate min/max images or inspection zones only when the
            // user pressed the button; an automatic stop always clears it.
            canDoCalculationMinMaxImagesOrInspectionZones &= userButtonPressed;
            generateMinMaxImages = false;
            generateInspectionZones = false;

            // Pending defect, stop and slow-down signals are dropped so that a stopped inspection
            // cannot still reject material or halt the machine.
            ClearDefectAndRewinderControlQueuesAndInformI2C();

            panel_RepeatZone.Enabled = true;
            panel_RegistrationSampleZone.Enabled = true;
            // Lane controls stay locked while a roll is in production and become editable only
            // outside production.
            LaneControlsSetEnabledState(!GD.Production.State.IsInProduction);

            // remove the tag for any live view to show the last selected page - 
            // this will remove the tag for the next shown live view that sets the 'tag'
            ConcurrentTasks.Add(new SpecialShowLastDefaultLiveViewTask());
        }

        /// <summary>
        /// Clear all defect and signal queues
        /// </summary>
        private void ClearDefectAndSignalQueues()
        {
            // All four queues are emptied together; leaving any one filled could still trigger a
            // stop or slow-down signal after a reset.
            GD.Production.qDefects.Clear();
            GD.Production.qErrorQueue.Clear();
            GD.Production.qSlowDown.Clear();
            GD.Production.qFinalStop.Clear();

            HideDefectQueue();
        }

        /// <summary>
        /// Remove defects found during workflow from the signal queues
        /// </summary>
        private void RemoveWorkflowSignalsFromQueues()
        {
            // Only entries whose source is Workflow are removed; defects from other sources stay
            // queued.
            GD.Production.qFinalStop.RemoveEntries(x => x.SignalSource == EntrySource.Workflow, true);
            GD.Production.qDefects.RemoveEntries(x => x.SignalSource == EntrySource.Workflow, true);
        }

        /// <summary>
        /// Removes signals (defects,...) from the queues and updates the system DLL by reseting all the signals
        /// EU I2C output.
        /// </summary>
        private void ClearDefectAndRewinderControlQueuesAndInformI2C()
        {
            // remove defects that we do not want to reject now
            ClearDefectAndSignalQueues();

            // inform QDC unit about cleared queues (for statistical report)
            if (mEyeThreadClassObject != null)
            {
                // The output resets are sent with false, and RefreshIO is called last so the
                // cleared state is pushed to the unit in one update.
                mEyeThreadClassObject.MasterCamera.I2C.ResetDefectIO(false);  // Defect FINAL_STOP
                mEyeThreadClassObject.MasterCamera.I2C.ResetFinalStopIO(false); // Defect  STOP    
                mEyeThreadClassObject.MasterCamera.I2C.ResetSlowDownIO(false);  // Defect SLOW_DOWN
                mEyeThreadClassObject.MasterCamera.I2C.RefreshIO(false);
            }
        }

        /// <summary>
        /// Terminates all threads. Shuts down all objects that may use threads cyclically
        /// </summary>
        private void TerminateSystemThreads()
        {
            TubeLog.nqLog.LogInfo("All threads will be now terminated.");
            // Stop everything
            StopCameraThread(true);
            // Threads are stopped camera first, so no new images are produced while the
            // processing, roll-map and recording threads are still draining.
            StopDataProcessingThread();
            StopDynamicRollMapProcessingThread();
            StopSnapshotRecordingThread();
            TubeLog.nqLog.LogInfo("All threads are successully terminated.");
            // Store settings
            GD.SaveSettings();
        }

        /// <summary>
        /// Terminates all threads.
        /// </summary>
        private void TerminateSystemThreadsThreadBody(int aThreadId)
        {
            try
            {
                if (QLinkRewinder != null)
                    QLinkRewinder.NotifyUpdate(NotifyAction.StopUpdate);
            
                // Rewinder updates are stopped before the threads end, so it is not notified with
                // data from a half-stopped system.
                TerminateSystemThreads();
                CloseDefectStorageFileWrite();

                // The roll is finished only after all threads have stopped and defect storage is
                // closed, so no late defect is written to the finished roll.
                if (GD.Production.State.IsInProduction)
                    GD.Production.FinishRoll();

                // The net counter is stored only for a workflow job still in production; at this
                // point FinishRoll has already run.
                if (GD.Production.State.IsInProduction && GD.Production.RunWorkflow)
                    if (orderNetCounterWindow != null)
                        orderNetCounterWindow.Store(GD.Production.CurrentlyLoadedJobName);
            }
            catch (RuntimeWrappedException ex)
            {
                TubeLog.nqLog.LogException(ex);

                // The thread name is captured here because inside the posted callback
                // Thread.CurrentThread would be the target context's thread.
                string callingThreadName = Thread.CurrentThread.Name;
                // Posts the exception for reporting to the synchronization context the thread
                // was made with, the window's.
                SynchronizationContext.Current.Post(new SendOrPostCallback((object state) => nqExceptionHandler.HandleExceptionWithID(callingThreadName, ex, aThreadId)), null);
            }
            catch (Exception ex)
            {
                TubeLog.nqLog.LogException(ex);

                string callingThreadName = Thread.CurrentThread.Name;
                SynchronizationContext.Current.Post(new SendOrPostCallback((object state) => nqExceptionHandler.HandleExceptionWithID(callingThreadName, ex, aThreadId)), null);
            }
        }

        private bool CoarseInspection(bool useShadowBufferMinMax, bool useShadowBufferInspectionZones, int repeatCounterTotal,
                                      long aPosIndex, Native.ExclusiveNativeSnapshootBuffer aBuffer, int indexOfCurrentRepeatInLiveView, int aRegX, int aRegY, double aRegQuality,
                                      bool aSuppressCheck, bool aSpecialFromGUI, bool isSkippable)
        {
            // Result buffers are shared across calls and are zeroed first, so a repeat that skips
            // inspection never reports the previous repeat's defects.
            Array.Clear(mInspectionResults, 0, mInspectionResults.Length);
            Array.Clear(mImageLineDefectDetected, 0, mImageLineDefectDetected.Length);
            Array.Clear(mLaneResults, 0, mLaneResults.Length);
            Array.Clear(mLaneResultMasks, 0, mLaneResultMasks.Length);

            // Inspects when forced, or when the references are ready and either no restart is
            // being counted (negative counter) or enough repeats have passed since machine start.
            if (aSuppressCheck || (MinMaxAndInspectionZonesBuffersReady &&
                ((GD.Production.NumberOfRepeatsSinceLastMachineStart < 0) || (GD.Production.NumberOfRepeatsSinceLastMachineStart >= GD.Settings.ResumeAfterStart_repeats))))
            {
                // Use live filtered data for the AVERAGE image
                nqCalc.CalculateLiveAverageChannels(aRegX, aRegY, aBuffer, GD.Memory.mMinLiveGrRGB, GD.Settings.DefectInspectionSetting.GridX, GD.Settings.DefectInspectionSetting.GridY);
                nqMorph.AverageRawChannel(GD.Memory.mMinLiveGrRGB, GD.Memory.mAvgLiveGrRGB);

                // Store average image for analysis purpose on hard disk
                if (bCatchNextLiveAverageImage)
                {
                    bCatchNextLiveAverageImage = false;

                    // The {0} placeholder is left in the file name for the save routine to fill
                    // in, presumably with the channel name.
                    string fileName = "live_{0}_SX" + aRegX + "_SY" + aRegY + "_NX" + GD.Memory.mAvgLiveGrRGB.ColumnsInUse + "_NY" + GD.Memory.mAvgLiveGrRGB.RowsInUse
                        + "_" + DateTime.UtcNow.ToString("HHmmss") + ".bmp";

                    nqUtilities.SaveMultichannelColorBuffers(GD.Memory.mAvgLiveGrRGB, nqDirectory.pathDebug, fileName);
                }

                // Show average image of ifield of view
                if (ShowLiveAverageImage && !GD.Memory.mAvgLiveGrRGB.R.IsLocked && indexOfCurrentRepeatInLiveView == 0)
                    _inv_WPFShowAverageImage(GD.Memory.mAvgLiveGrRGB.R, GD.Memory.mAvgLiveGrRGB.R.ColumnsInUse, GD.Memory.mAvgLiveGrRGB.R.RowsInUse);

                // Use MinMax and inspection zones image
                Native.ExclusiveNativeBuffer inspectionZones = useShadowBufferInspectionZones ? GD.Memory.mInspectionZonesShadow : GD.Memory.mInspectionZones;
                Native.ExclusiveNativeBufferRGBTuple minRef = useShadowBufferMinMax ? GD.Memory.mMinRefGrRGBShadow : GD.Memory.mMinRefGrRGB;
                Native.ExclusiveNativeBufferRGBTuple maxRef = useShadowBufferMinMax ? GD.Memory.mMaxRefGrRGBShadow : GD.Memory.mMaxRefGrRGB;

                // Apply the defect inspection
                bool defectFound = (nqCalc.CalculateDefectImageChannels(mInspectionResults, GD.Memory.mDefectResult.R, GD.Memory.mAvgLiveGrRGB, inspectionZones, minRef, maxRef,
                                                                        GD.Settings.DefectInspectionSetting.GridX, GD.Settings.DefectInspectionSetting.GridY, GD.Settings.DefectInspectionSetting.SearchRadius,
                                                                        GD.Settings.DefectInspectionSetting.DefectsInRadius, 1) > 0);

                // Emergency image saving works as a countdown: each defect found outside GUI
                // requests uses up one save until the counter reaches zero.
                if (!aSpecialFromGUI & defectFound && mEmergencySaveImages > 0)
                {
                    mEmergencySaveImages--;
                    GD.SaveAllSettings(nqUtilities.EmergencySaveImages(repeatCounterTotal, aPosIndex, false, aRegX, aRegY, (GD.Settings.DefectInspectionSetting.GridX * GD.Settings.DefectInspectionSetting.GridY), GD.Memory.mReference, GD.Memory.mDefectResult.R, aBuffer, GD.Memory.mAvgLiveGrRGB, minRef, maxRef, inspectionZones, null, GD.Production.RunCoarseInspection, GD.Production.RunFineInspection));
                }

                // Requests from the GUI only compute results and send nothing to the production
                // outputs.
                if (!aSpecialFromGUI)
                    OutputInspectionResults(defectFound, aBuffer.Height, GD.Statistic.AccumulatedLines0, aBuffer.TopLine, aRegX, aRegY, aRegQuality, aPosIndex, repeatCounterTotal, isSkippable);

                // The defect image is redrawn only when its buffer is not locked, so the display
                // never reads a buffer that is being written.
                if (!GD.Memory.mDefectResult.IsLocked && defectFound && mUpdateDefectImage)
                    _inv_WPFShowDefectImage();

                return defectFound;
            }

            // When the references are ready but the inspection is held off after a machine start,
            // a "no defect" result is still reported, so the repeat sequence has no gaps.
            if (MinMaxAndInspectionZonesBuffersReady && !aSpecialFromGUI)
                OutputInspectionResults(false, aBuffer.Height, GD.Statistic.AccumulatedLines0, aBuffer.TopLine, aRegX, aRegY, aRegQuality, aPosIndex, repeatCounterTotal, isSkippable);

            return false; // no inspection done
        }

        private bool FineInspection(bool useShadowBufferMinMax, bool useShadowBufferInspectionZones, int repeatCounterTotal,
                                    long aPosIndex, Native.ExclusiveNativeSnapshootBuffer aBuffer, int aRegX, int aRegY, double aRegQuality, nqBlobFilter[] aBlobFilters,
                                    bool aSuppressCheck, bool aSpecialFromGUI,
                                    nqFineInspection.TimeProfileCreateMinMax aTimeProfileMinMax, nqFineInspection.TimeProfileDefectDetect aTimeProfileDefectDetect, 
                                    bool isSkippable)
        {
            Array.Clear(mInspectionResults, 0, mInspectionResults.Length);
            Array.Clear(mImageLineDefectDetected, 0, mImageLineDefectDetected.Length);
            Array.Clear(mLaneResults, 0, mLaneResults.Length);
            Array.Clear(mLaneResultMasks, 0, mLaneResultMasks.Length);

            // Unlike the coarse check, fine inspection also runs in simulation without waiting for
            // the repeats after a restart.
            if (aSuppressCheck || (MinMaxAndInspectionZonesBuffersReady && ((GD.StartParams.UseSimulation) || (GD.Production.NumberOfRepeatsSinceLastMachineStart < 0) || (GD.Production.NumberOfRepeatsSinceLastMachineStart >= GD.Settings.ResumeAfterStart_repeats))))
            {
                // Use MinMax and inspection zones image
                Native.ExclusiveNativeBuffer inspectionZones = useShadowBufferInspectionZones ? GD.Memory.mInspectionZonesShadow : GD.Memory.mInspectionZones;

                // select the correct image planes for defect detection (primary, secondary, matrix)
                mInspectionZonesByte[0] = useShadowBufferInspectionZones ? GD.Memory.mPrimaryInspectionZonesByteShadow : GD.Memory.mPrimaryInspectionZonesByte;
                // Index 0 is primary, 1 secondary and 2 matrix; the fine inspection expects this
                // order.
                mInspectionZonesByte[1] = useShadowBufferInspectionZones ? GD.Memory.mSecondaryInspectionZonesByteShadow : GD.Memory.mSecondaryInspectionZonesByte;
                mInspectionZonesByte[2] = useShadowBufferInspectionZones ? GD.Memory.mMatrixInspectionZonesByteShadow : GD.Memory.mMatrixInspectionZonesByte;

                // Lane info buffer
                Native.ExclusiveNativeBuffer laneInfoBuffer = useShadowBufferMinMax ? GD.Memory.mLaneInfoByteShadow : GD.Memory.mLaneInfoByte;

                // Buffer for feature map (inversion flag etc.): 8 bit image
                Native.ExclusiveNativeBuffer mFeatureMapByteTemp = useShadowBufferMinMax ? GD.Memory.mFeatureMapByteShadow : GD.Memory.mFeatureMapByte;
                // The shadow or live buffer is picked with the min/max flag, not the zones flag,
                // so the feature maps always match the chosen references.
                Native.ExclusiveNativeBuffer mFeatureMapDWordTemp = useShadowBufferMinMax ? GD.Memory.mFeatureMapDWordShadow : GD.Memory.mFeatureMapDWord;

                // MinMax and Standard zone thresholds
                Native.ExclusiveNativeBufferGrRGBTuple tmpMinRefBuffer = useShadowBufferMinMax ? GD.Memory.mMinRefGrRGBShadow : GD.Memory.mMinRefGrRGB;
                Native.ExclusiveNativeBufferGrRGBTuple tmpMaxRefBuffer = useShadowBufferMinMax ? GD.Memory.mMaxRefGrRGBShadow : GD.Memory.mMaxRefGrRGB;
                Native.ExclusiveNativeBufferGrRGBTuple tmpAvgRefBuffer = useShadowBufferMinMax ? GD.Memory.mAvgRefGrRGBShadow : GD.Memory.mAvgRefGrRGB;

                // Apply the defect inspection
                bool defectFound = fineInspection.Signed_FineInspection(mInspectionZonesByte, laneInfoBuffer, mFeatureMapByteTemp, mFeatureMapDWordTemp, tmpMinRefBuffer, tmpMaxRefBuffer, tmpAvgRefBuffer,
                                                                 aBuffer, aRegX, aRegY, aBlobFilters, applyBlur3x3, combinedAnalyze, compareMinMaxLiveToRef, compareMinMaxRefToLive, 
                                                                 mInspectionResults, aTimeProfileMinMax, aTimeProfileDefectDetect);
                if (!aSpecialFromGUI & defectFound && mEmergencySaveImages > 0)
                {
                    mEmergencySaveImages--;
                    GD.SaveAllSettings(nqUtilities.EmergencySaveImages(repeatCounterTotal, aPosIndex, true, aRegX, aRegY, 1, GD.Memory.mReference,
                                       GD.Memory.mDefectResult.R, aBuffer, GD.Memory.mAvgLiveGrRGB, tmpMinRefBuffer, tmpMaxRefBuffer, inspectionZones, mFeatureMapByteTemp, 
                                       GD.Production.RunCoarseInspection, GD.Production.RunFineInspection));
                }

                if (!aSpecialFromGUI)
                    OutputInspectionResults(defectFound, aBuffer.Height, GD.Statistic.AccumulatedLines0, aBuffer.TopLine, aRegX, aRegY, aRegQuality, aPosIndex, repeatCounterTotal, isSkippable);

                return defectFound;
            }

            // The no-inspection result is always reported as skippable here, whatever isSkippable
            // says.
            if (MinMaxAndInspectionZonesBuffersReady && !aSpecialFromGUI)
                OutputInspectionResults(false, aBuffer.Height, GD.Statistic.AccumulatedLines0, aBuffer.TopLine, aRegX, aRegY, aRegQuality, aPosIndex, repeatCounterTotal, true);

            return false; // no inspection done
        }

        /// <summary>
        /// Determines the live image shift required to match the left side of the stripe to the reference image. Additional indications about
        /// the quality (orthogonal, square, in sync) are returned.
        /// </summary>
        /// <param name="aBuffer"></param>
        /// <param name="aDisableXSynchronisation"></param>
        /// <param name="aDisableYSynchronisation"></param>
        /// <param name="aShiftX"></param>
        /// <param name="aRelX">A relative offset in x direction, usually much smaller than +-10 counts</param>
        /// <param name="aRelY">A relative offset in y direction, usually a smaller value than +-(2-3) counts</param>
        /// <returns></returns>
        private double fastNCCRegistration(Native.ExclusiveNativeSnapshootBuffer aBuffer, bool aDisableXSynchronisation, bool aDisableYSynchronisation, int aShiftX, out int aRelX, out int aRelY)
        {
            // The sample window is shifted horizontally by aShiftX; the vertical position always
            // comes from the settings.
            fastNcc64x64.SetupLiveImage(aBuffer, GD.Settings.RegistrationSampleZoneX + aShiftX, GD.Settings.RegistrationSampleZoneY);
            return fastNcc64x64.Registration(aDisableXSynchronisation, aDisableYSynchronisation, 0, out aRelX, out aRelY);
        }

        /// <summary>
        /// Shows the current reference image on the top left side of the main
        /// window and positions the registration sample zone and the repeat zone.
        /// </summary>
        private void ShowNewReference()
        {
            try
            {
                RefreshReferenceImageInTubeScanMain();
            }
            catch (Exception ex)
            {
                // Every block is wrapped in an ArithmeticException with its own block number, so a
                // log shows which stage failed.
                throw new System.ArithmeticException(String.Format("Arithmetic problem detected inside ShowNewReference - Block 1."), ex);
            }


            float registrationSampleZoneCandidateX = 0;
            float registrationSampleZoneCandidateY = 0;
            float registrationSampleZoneCandidateW = 0;
            float registrationSampleZoneCandidateH = 0;

            try
            {
                registrationSampleZoneCandidateX = GD.Settings.RegistrationZoneLeftInScreenPixel;
                registrationSampleZoneCandidateY = GD.Settings.RegistrationZoneTopInScreenPixel;
                registrationSampleZoneCandidateW = GD.Settings.RegistrationSampleZoneOnScreenWidthUIScaled;
                registrationSampleZoneCandidateH = GD.Settings.RegistrationSampleZoneOnScreenHeightUIScaled;
            }
            catch (Exception ex)
            {
                throw new System.ArithmeticException(String.Format("Arithmetic problem detected inside ShowNewReference - Block 2."), ex);
            }

            if( GD.Settings.RotateLiveImage)
            {
                try
                {
                    // With a 180° rotated live image the zone is mirrored in both axes. Example:
                    // box width 800, X 100, W 50 gives X = 650.
                    registrationSampleZoneCandidateX = pictureBox_ReferenceImage.Width - registrationSampleZoneCandidateX - registrationSampleZoneCandidateW;
                    registrationSampleZoneCandidateY = pictureBox_ReferenceImage.Height - registrationSampleZoneCandidateY - registrationSampleZoneCandidateH;
                }
                catch (Exception ex)
                {
                    throw new System.ArithmeticException(String.Format("Arithmetic problem detected inside ShowNewReference - Block 3."), ex);
                }
            }

            try
            {
                panel_RegistrationSampleZone.Location = new System.Drawing.Point((int)registrationSampleZoneCandidateX, (int)registrationSampleZoneCandidateY);

                panel_RegistrationSampleZone.Visible = true;
                panel_HistogramZone.Visible = true;

                panel_RepeatZone.Height = (int)(GD.Settings.CameraRepeatHeightCorrected_lines * GD.Settings.UserControlWindowScaleHeight);
                // Centers the repeat zone vertically in the original area. Example: area 300,
                // height 200 gives Top 50.
                panel_RepeatZone.Top = (initialRepeatAreaHeight - panel_RepeatZone.Height) / 2;

                int cameraYShift = (int)(GD.Production.CameraRepeatY * GD.Settings.UserControlWindowScaleHeight);
                if(GD.Settings.RotateLiveImage)
                {
                    // The picture box is twice the repeat height; when rotated, the upper copy is
                    // shifted up so the repeat lines up with the zone.
                    pictureBox_ReferenceImage.Top = -pictureBox_ReferenceImage.Height + panel_RepeatZone.Height + cameraYShift;
                }
                else
                {
                    pictureBox_ReferenceImage.Top = - cameraYShift;
                }

                SetSyncCorrection(true, true);

                button_Inspection.Enabled = CurrentInspectionEnabledStatus;

                if (GD.Production.ReferenceImagePresent && GD.Production.ShowDefectImages && GD.Production.RunCoarseInspection)
                    defectWindowWPF.ShowReferenceImage();
            }
            catch (Exception ex)
            {
                throw new System.ArithmeticException(String.Format("Arithmetic problem detected inside ShowNewReference - Block 4."), ex);
            }
        }

        /// <summary>
        /// Undoes the visualization of the reference image. Removes the image from the windows and toggles some controls in the GUI.
        /// </summary>
        private void HandleBackgroundImage()
        {
            // Resets to the state with no reference: both the image and the repeat zone fill the
            // space above the lane buttons.
            pictureBox_ReferenceImage.Image = null;
            pictureBox_ReferenceImage.Top = 0;
            panel_RepeatZone.Top = 0;
            panel_RepeatZone.Height = panel_LaneButtons.Top;
            pictureBox_ReferenceImage.Height = panel_LaneButtons.Top;
        }

        /// <summary>
        /// Calculates the scaling of the reference image in the window
        /// </summary>
        private void CalculateReferenceImageScaling()
        {
            if (this.InvokeRequired)
            {
                try
                {
                    // An ObjectDisposedException means the form closed while waiting; scaling is
                    // then skipped.
                    Invoke(new Action(() => CalculateReferenceImageScaling()));
                }
                catch (System.ObjectDisposedException)
                {
                    // TubScanMain was closed - nothing to do anymore
                    return;
                }
            }
            else
            {
                // Divides by the stripe pixel count, so that count must be non-zero.
                GD.Settings.UserControlWindowScaleWidth = (float)pictureBox_ReferenceImage.Width / GD.Settings.StripeWidthTotalNumberOfUsedPixels;

                // Uses the same scale on both axes when the repeat fits; otherwise the height is
                // squeezed to fit. Example: 1000 lines, area 250 gives 0.25.
                if (GD.Settings.CameraRepeatHeightCorrected_lines * GD.Settings.UserControlWindowScaleWidth <= initialRepeatAreaHeight)
                {
                    GD.Settings.UserControlWindowScaleHeight = GD.Settings.UserControlWindowScaleWidth;
                }
                else
                {
                    GD.Settings.UserControlWindowScaleHeight = (float)initialRepeatAreaHeight / GD.Settings.CameraRepeatHeightCorrected_lines;
                }
            }
        }

        /// <summary>
        /// Refreshes the reference image data in the TubScanMain
        /// </summary>
        private void RefreshReferenceImageInTubeScanMain()
        {
            if (GD.Production.ReferenceImagePresent)
            {
                GD.Settings.UserControlWindowScaleWidth = (float)pictureBox_ReferenceImage.Width / GD.Settings.StripeWidthTotalNumberOfUsedPixels;

                // Two repeats are rendered so a stretch running across the repeat boundary stays
                // visible while scrolling.
                int repeatHeightTwice = 2 * (GD.Settings.CameraRepeatHeightCorrected_lines);

                if (GD.Settings.CameraRepeatHeightCorrected_lines * GD.Settings.UserControlWindowScaleWidth <= initialRepeatAreaHeight)
                {
                    GD.Settings.UserControlWindowScaleHeight = GD.Settings.UserControlWindowScaleWidth;
                    pictureBox_ReferenceImage.Height = (int)(repeatHeightTwice * GD.Settings.UserControlWindowScaleHeight);

                    pictureBox_ReferenceImage.SizeMode = PictureBoxSizeMode.Zoom;
                }
                else
                {
                    GD.Settings.UserControlWindowScaleHeight = (float)initialRepeatAreaHeight / GD.Settings.CameraRepeatHeightCorrected_lines;
                    // When squeezed, the box height is set to twice the area and StretchImage
                    // gives up the aspect ratio.
                    pictureBox_ReferenceImage.Height = 2 * initialRepeatAreaHeight;
                    pictureBox_ReferenceImage.SizeMode = PictureBoxSizeMode.StretchImage;
                }

                referenceBitmap = GD.Memory.mReference.ToBitmap(false, GD.Production.NumberOfVisibleExtraLinesBeforeAndAfterRepeat,
                                                                GD.Production.NumberOfVisibleExtraLinesBeforeAndAfterRepeat + repeatHeightTwice);

                // crop reference image to stripe width as it is bigger
                Rectangle rectInterestingSection = new Rectangle(0, 0, GD.Settings.StripeWidthTotalNumberOfUsedPixels, repeatHeightTwice);

                // The previous cropped image is disposed before being replaced, so its bitmap is
                // not leaked on each refresh.
                if (croppedReferenceImage != null)
                    croppedReferenceImage.Dispose();

                croppedReferenceImage = new TubeBase.ImageProcessing.Image(referenceBitmap.Clone(rectInterestingSection, System.Drawing.Imaging.PixelFormat.Format32bppArgb), "temp");

                if (GD.Settings.RotateLiveImage)
                    croppedReferenceImage.Bitmap.RotateFlip(RotateFlipType.Rotate180FlipNone);

                // Show the reference image as background image
                pictureBox_ReferenceImage.Image = croppedReferenceImage.Bitmap;
                // A fresh transparent overlay sized to the control drops the marks of the previous
                // reference.
                pictureBox_ReferenceImageOverlay.Image = new Bitmap(pictureBox_ReferenceImageOverlay.Width, pictureBox_ReferenceImageOverlay.Height);

                if (distanceMonitoring.Enabled)
                    RefreshMeasurementData();

                if (GD.Production.RunFineInspection)
                {
                    // update parameters for setting of inspection zones
                    nqZoneProcessing zoneProcessing = GD.Production.ZoneProcessing;
                    nqSystemSettingZoneProcessing zoneProcessingConfiguration = GD.SystemSettings.ZoneProcessingConfiguration;

                    // The second argument is true when a camera Y offset is set or automatic
                    // matrix detection is off.
                    zoneProcessing.DynamicDataToMainWindow(croppedReferenceImage, (GD.Production.CameraRepeatY != 0) || !zoneProcessingConfiguration.AutoMatrixDetectionSettings.Enabled);

                    // Exclusion regions are always drawn; matrix and secondary zones are added
                    // only when zone processing is enabled, and each color matches its list by
                    // index.
                    List<List<nqShape>> shapeLists = new List<List<nqShape>> { GD.Settings.ExclusionRegions };
                    List<Color> colors = new List<Color> { zoneProcessingConfiguration.MaskColor };

                    if (zoneProcessing.Enabled)
                    {
                        shapeLists.Add(GD.Settings.MatrixInspectionZones);
                        shapeLists.Add(GD.Settings.SecondaryInspectionZones);

                        colors.Add(zoneProcessingConfiguration.MatrixColor);
                        colors.Add(zoneProcessingConfiguration.SecondaryZoneColor);
                    }

                    nqShapeManager1.FromShapeList(shapeLists, colors, ImageToScreenTransformation);
                }

                else
                    nqShapeManager1.DeleteAllShapePanels();
            }
        }

        /// <summary>
        /// Mutates and returns the passed shape; callers must not reuse the original image
        /// coordinates.
        /// </summary>
        private nqShape ImageToScreenTransformation(nqShape shape)
        {
            // When rotated, shapes are shifted down one repeat height to land in the lower
            // rendered copy.
            int cameraRepeatHeightCorrected = GD.Settings.RotateLiveImage ? GD.Settings.CameraRepeatHeightCorrected_lines : 0;
            
            // x, y coordinates 
            shape.Location = new Point((int)((shape.Location.X - GD.Settings.LeftOffsetInReferenceImage) * GD.Settings.UserControlWindowScaleWidth),
                                       (int)((shape.Location.Y - GD.Production.NumberOfVisibleExtraLinesBeforeAndAfterRepeat + cameraRepeatHeightCorrected) * GD.Settings.UserControlWindowScaleHeight));
            // scale coordinates
            shape.Size = new Size((int)(shape.Size.Width * GD.Settings.UserControlWindowScaleWidth), (int)(shape.Size.Height * GD.Settings.UserControlWindowScaleHeight));

            // polygon points
            if (shape.ShapeType == nqShapeType.Polygon)
                for (int i = 0; i < shape.PolygonPoints.Count; i++)
                {
                    shape.PolygonPoints[i] = new Point((int)((shape.PolygonPoints[i].X - GD.Settings.LeftOffsetInReferenceImage) * GD.Settings.UserControlWindowScaleWidth),
                                                       (int)((shape.PolygonPoints[i].Y - GD.Production.NumberOfVisibleExtraLinesBeforeAndAfterRepeat + cameraRepeatHeightCorrected) * GD.Settings.UserControlWindowScaleHeight));
                }

            return shape;
        }

        /// <summary>
        /// <para>This method is called from button panel repaint event which occurs every time <c>MeasurementResultsWindow::RefreshImageContent()</c> 
        /// calls <c>Invalidate()</c> method.</para>
        /// 
        /// <para>Draws measurement points that are easy to found into provided graphics context if <c><seealso cref="nqGlobalsData.Production"/>.ReferenceImagePresent</c> and 
        /// <c>distanceMonitoring.Enabled</c> are true and at least one measurement zone is defined.</para>
        /// 
        /// <para>All points must be relocated to the region of <c>pictureBox_ReferenceImage</c>.</para>
        /// 
        /// <para>Vertical shift is so easier to compute that I made it a dedicated argument instead of shifting each point (Y).</para>
        /// </summary>
        /// <param name="g">used to draw measure points</param>
        /// <param name="yShift">vertical shift of Y position of each measurement point</param>
        private void DrawMeasurementData(Graphics g, int yShift)
        {
            // do nothing if no reference is present or if no measurement zone has been defined
            if (!GD.Production.ReferenceImagePresent || !distanceMonitoring.Enabled)
                return;

            // No zone list means no marks are drawn.
            List<DomainObjects.Inspection.MeasurementData> measurementZones = GD.Settings.mMeasurementSettings.MeasurementZones;
            if (measurementZones == null)
                return;

            foreach (DomainObjects.Inspection.MeasurementData md in measurementZones)
            {
                string mzId = md.Id.ToString();

                // A two-digit id gets a wider label, 28 instead of 20 pixels.
                Rectangle labelRect = GetMeasurementLabelRectangle(md, g, yShift, mzId.Length == 1 ? 20 : 28);

                // The label is salmon when the reference measurement failed and lime otherwise.
                g.FillRectangle(md.ReferenceFailed ? Pens.Salmon.Brush : Pens.Lime.Brush, labelRect);
                g.DrawRectangle(Pens.Black, labelRect);
                g.DrawString(mzId, fontMeasurementZone, Pens.Black.Brush, labelRect.X + 4, labelRect.Y + 2);

            }
        }

        /// <summary>
        /// <para>Returns vertical shift for zone lane panel which contains live picture no matter if it has been rotated or not.</para>
        /// </summary>
        /// <returns></returns>
        private int GetVerticalZoneShift()
        {
            // When rotated the shift comes from the gap between the box height and the repeat
            // zone, corrected by the current Top.
            if (GD.Settings.RotateLiveImage)
                return -(Math.Abs(-pictureBox_ReferenceImage.Height + panel_RepeatZone.Height) - Math.Abs(pictureBox_ReferenceImage.Top));
            else
                return -pictureBox_ReferenceImage.Top;
        }

        /// <summary>
        /// Called when size of live zone is changed. Arranged and properly scales all reticles.
        /// </summary>
        private void RefreshMeasurementData()
        {
            // found point position and updates it
            panel_LaneButtonsExtended.Refresh();
        }

        /// <summary>
        /// <para>Calculates location of reticle zone centers for a given <c>MeasurementData</c>. If that data contains more than one measurement 
        /// zone then also a line will be drawn from the first to second one if graphics context instance is provided.</para>
        /// 
        /// <para>Returns location of place where label should be drawn.</para>
        /// 
        /// <para>Usually a return point is not visible because there is drawn a label there.</para>
        /// </summary>
        /// <param name="zone">contains reticle zones information</param>
        /// <param name="g">used to draw a line between more than one measurement zone if provided, otherwise it just finds a return value</param>
        /// <param name="yShift">position related to the center of live zone - usually a size of the image free space</param>
        /// <param name="labelWidth">length of zone identifier, so to draw its rectangle; there is no need for dynamically compute it</param>
        /// <param name="labelHeight">zone rectangle height</param>
        /// <returns></returns>
        private Rectangle GetMeasurementLabelRectangle(DomainObjects.Inspection.MeasurementData zone, Graphics g, int yShift, int labelWidth = 20, int labelHeight = 22)
        {
            // The first reticle is required; an empty Reticles list would throw here.
            Point zoneLoc0 = ImageToScreenMapping(zone.Reticles[0].Location);
            zoneLoc0.Y += yShift;

            Point zoneStatusShift = zoneLoc0;

            // The label sits at the midpoint of the two reticles only when there are exactly two;
            // otherwise it sits on the first.
            if (zone.Reticles.Count == 2)
            {
                Point zoneLoc1 = ImageToScreenMapping(zone.Reticles[1].Location);
                zoneLoc1.Y += yShift;

                if (g != null)
                    g.DrawLine(penMeasurementZone, zoneLoc0, zoneLoc1);

                int LocX = zoneLoc0.X < zoneLoc1.X ? zoneLoc0.X : zoneLoc1.X;
                int LocRightX = zoneLoc0.X < zoneLoc1.X ? zoneLoc1.X : zoneLoc0.X;
                int LocY = zoneLoc0.Y < zoneLoc1.Y ? zoneLoc0.Y : zoneLoc1.Y;
                int LocBottomY = zoneLoc0.Y < zoneLoc1.Y ? zoneLoc1.Y : zoneLoc0.Y;

                zoneStatusShift = new Point(LocX + (LocRightX - LocX) / 2, LocY + (LocBottomY - LocY) / 2);
            }

            // Centers the label on the point. Example: point (100,50) with a 20×22 label gives a
            // rectangle at (90,39).
            return new Rectangle(zoneStatusShift.X - (labelWidth / 2), zoneStatusShift.Y - (labelHeight / 2), labelWidth, labelHeight);
        }
        #endregion
    }
}

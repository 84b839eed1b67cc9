/*
 * Runs the main screen's background work and live-view controls. It creates and tears down the
 * camera scan thread object, the snapshot recording object and the dynamic roll map processing
 * object, and switches live acquisition between running and paused. The camera object is held in
 * mEyeThreadClassObject: its events are subscribed when it is started and unsubscribed when it is
 * stopped, and starting or stopping live view changes its stripe camera state. Helpers for a
 * simulation tool window read the raw simulation stream file back as images and queue final-stop
 * signals computed from the current repeat statistics. StopLiveView and SetSyncCorrection can be
 * called from worker threads, so they re-invoke themselves on the GUI thread before touching
 * controls.
 */
using AuxiliaryFunctions;
using TubeBase;
using TubeHardware;
using TubeBase.ImageProcessing;
using TubeContracts;
using TubeControls;
using TubeForms;
using TubeInterop;
using TubeLog;
using TubeRecorder.DefectFile;
using TubeResources;
using TubeStorage;
using TubeSystem;
using TubeSystem.Workflow;
using Graphics = System.Drawing.Graphics;
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using System.Windows.Forms;
using System.Windows.Forms.Integration;
using System.Windows.Interop;
using Point = System.Drawing.Point;
using Color = System.Drawing.Color;
using PixelFormat = System.Windows.Media.PixelFormat;
using TubeWpfControls.SimulationTools;
using System.Windows.Media.Imaging;
using System.Windows.Media;
using System.Windows;

namespace TubeScan
{
    /// <summary>
    /// Main Screen of the TubeScan software
    /// </summary>
    public partial class TubeScanMain : Form, nqIHardwareInfo
    {
        // ..............
        #region .... Member definitions
        // ..............

        #endregion


        // ..............
        #region .... Dynamic Roll Map Thread
        // ..............

        private void CreateAndStartDynamicRollMapProcessingThread(nqDefectFile aDefectFile)
        {
            // Only one processing object may exist at a time. A second call before the field is
            // cleared elsewhere throws, and the existing object is left untouched.
            if (dynamicRollMapProcessingClassObject != null) throw new InvalidOperationException(
              "Dynamic Roll Map UI handling thread is already running (dynamicRollMapProcessingClassObject != null).");

            // The three roll-map buffers (mask, image, reference) are bundled in this order and
            // handed to the processing object, which shares them rather than getting fresh ones.
            DefectImageBuffers defectImageBuffers = new DefectImageBuffers(
                GD.Memory.mRollMapDefectMaskBuffer, GD.Memory.mRollMapDefectImageBuffer, GD.Memory.mRollMapDefectReferenceBuffer);
            // The object is built from the roll ticket current at call time and the given defect
            // file. Slot-to-roll-map conversion is explicitly switched off for this caller.
            dynamicRollMapProcessingClassObject = 
                new nqDynamicRollMapProcessingClass(
                    defectImageBuffers, 
                    GD.Production.CurrentRollTicket, 
                    aDefectFile,
                    convertSlotsToRollMapsIfRequired: false);
        }
        #endregion


        // ..............
        #region .... Snapshot recording
        // ..............

        private void StopSnapshotRecordingThread()
        {
            // Does nothing when no recording object exists, so calling it while recording is
            // already stopped has no effect on the advertisement text.
            if (snapshotRecordingClassObject != null)
            {
                // The object is disposed through a ref parameter before the advertisement text is
                // switched off, so the text changes only after the recorder has been handed to
                // SafeDispose.
                Termination.SafeDispose(ref snapshotRecordingClassObject);
                AdvertisementSnapshotRecordingOff();
            }
        }

        /// <summary>
        /// Create a thread which is responsible for continuously updating the TubeLive movie on screen.
        /// </summary>
        private void CreateAndStartSnapshotRecordingThread()
        {
            // Creating a recorder while one exists throws below, so callers must stop the old one
            // first with StopSnapshotRecordingThread.
            if (snapshotRecordingClassObject == null)
            {
                // The stored string setting is cast to ImageFileFormat and immediately written
                // back as a string. The setting is thereby normalised to whatever text the reverse
                // cast produces for that format.
                ImageFileFormat imageFileFormat =
                    (ImageFileFormat) GD.SystemSettings.SnapshotRecordingConfiguration.SnapshotImageFileFormat;
                GD.SystemSettings.SnapshotRecordingConfiguration.SnapshotImageFileFormat
                    = (string) imageFileFormat;

                // The minimum distance is divided by the camera resolution to give a count in
                // camera lines, with the fraction truncated by the cast to long. For example, 500
                // / 0.25 gives 2000.
                snapshotRecordingClassObject = new nqSnapshotRecordingClass(
                   GD.Memory.mSnapshot,
                   GD.SystemSettings.bMetric,
                   GD.Production.CurrentlyLoadedJobNameOrNoName,
                   (long) (GD.SystemSettings.SnapshotRecordingConfiguration.SnapshotMinimumDistance /
                           GD.Settings.CameraResolution_mm),
                   GD.Settings.CameraResolution_mm,
                   GD.SystemSettings.SnapshotRecordingConfiguration.SnapshotDestination,
                   imageFileFormat
                );

                // The handler is attached after construction, so a stop raised by the recorder
                // later switches the advertisement text back off.
                snapshotRecordingClassObject.ThreadStop += snapshotRecordingClassObject_ThreadStop;

                // Update advertisement text
                AdvertisementSnapshotRecordingOn();

            }
            else
            {
                // Reached only when snapshotRecordingClassObject is already set; nothing is
                // created or changed in that case.
                throw new InvalidOperationException(
                    "Snapshot Recording thread is already running (snapshotRecordingClassObject != null).");
            }
        }

        /// <summary>
        /// Raised by the recorder with its thread ID, which is not used here. The UI update is
        /// posted rather than run directly, so the handler returns without waiting for the text
        /// change.
        /// </summary>
        private void snapshotRecordingClassObject_ThreadStop(int aThreadID)
        {
            // Post queues the lambda on the SynchronizationContext that is current on the thread
            // raising the event; the null state argument is ignored by the lambda.
            SynchronizationContext.Current.Post(
                state =>
                {
                    // Update advertisement text
                    AdvertisementSnapshotRecordingOff();
                },
                null);
        }
        #endregion


        // ..............
        #region .... Camera Control
        // ..............
        private uEyeThreadClass CreateCameraThreadClassObject()
        {
            // Builds a new scan thread object from the configured stripe camera count, traversing
            // camera presence, simulation flag, missing-trigger detection flag and stepper motor
            // settings. It is not started here; StartCameraThreadClassObject does that.
            var ts = new uEyeScanThreadClass(
                GD.Settings.NumberOfStripeCamerasExpected,
                GD.SystemSettings.TraversingCameraExpected,
                GD.StartParams.UseSimulation,
                GD.SystemSettings.EnableStripeCamerasMissingTriggerDetection,
                GD.SystemSettings.TraversingCameraConfiguration.StepperMotor
                );

            nqLog.LogInfo("New camera class object is created");

            // Hooks the simulation stop request to the main form, so the camera object can ask for
            // live view to stop.
            ts.DangerousStopSimulation += TubeScanMain_DangerousStopSimulation;

            // The caller must still assign the result to mEyeThreadClassObject and pass it to
            // StartCameraThreadClassObject, as ResetCameraThread does.
            return ts;
        }

        /// <summary>
        /// Acts only in simulation mode; on real hardware the request is ignored.
        /// </summary>
        private void TubeScanMain_DangerousStopSimulation()
        {
            // StopLiveView(true) marshals to the GUI thread with Invoke, which blocks this handler
            // until the GUI thread has finished.
            if (GD.StartParams.UseSimulation)
            {
                StopLiveView(true); //; Calls StopCameraThread. Careful: Don't cause a dead lock!
            }
        }

        /// <summary>
        /// Returns flash duration index 0 whenever UV light is enabled, and otherwise the
        /// configured FlashDurationIndex.
        /// </summary>
        [Obsolete("Obsolete since FPGA 5M570; only required for backward compatibility to prior controller version.")]
        private int GetFlashDurationIndex_5M240()
        {
            return GD.Settings.IlluminationSettingsDigitalStrobe.UVLightEnabled
                       ? 0
                       : GD.Settings.FlashDurationIndex;
        }

        /// <summary>
        /// Initialises the controller board, wires the camera events, registers the object, sends
        /// the traversing camera spacing and then starts the camera thread. A null argument throws
        /// ArgumentNullException and nothing is initialised.
        /// </summary>
        private void StartCameraThreadClassObject(uEyeThreadClass aEyeThreadClassObject)
        {
          if (aEyeThreadClassObject != null)
          {
            // The I2C initial instructions are sent before the camera thread starts, so the board
            // is configured before acquisition begins.
            nqLog.LogInfo("TubeScanMain.StartCameraThreadClassObject: Initializing controller board. (Sending initial I2C instructions.)");

            // Sets the following in the FPGA:
            //  Number_Of_Repetitions_Of_Same_Flash
            //  flash delay
            //  flash mode (normal, flash directly)

            // for backward compatibility to prior parts - make sure the flash duration, even if not adjustable is being transmitted accordingly
            aEyeThreadClassObject.MasterCamera.I2C.SendMasterInitialI2CInstructions(
                GetFlashDurationIndex_5M240(),
                GD.Settings.InvertEncoderDirection,
                GD.SystemSettings.HardwareDefinition.HasFpgaType5M570);

            // These subscriptions are mirrored by the unsubscriptions in StopCameraThread; adding
            // an event here needs a matching removal there.
            aEyeThreadClassObject.NotifyMachineZeroSpeed += NotifyMachineZeroSpeed;

            // interface to traversing camera
            aEyeThreadClassObject.NotifyUpdateSpecialModes += NotifyUpdateSpecialModes;
            // Distance and trigger-offset notifications are only forwarded to the traversing
            // camera provider by the small handlers below.
            aEyeThreadClassObject.NotifyUpdateDistanceBetweenImages += NotifyUpdateDistanceBetweenImages;
            aEyeThreadClassObject.NotifyUpdateTriggerOffset += NotifyUpdateTriggerOffset;

            // The object is registered with SetThreadClassObject before the distance is sent and
            // before the thread is started.
            GD.SetThreadClassObject(aEyeThreadClassObject);

            // This runs for a real traversing camera and also for the traversing camera GUI
            // simulation.
            if (GD.SystemSettings.TraversingCameraExpected ||
                GD.StartParams.TcGuiSimulation)
            {
              // This call uses the field mEyeThreadClassObject, not the parameter, so the field
              // must already point to the same object before this method is called.
              // ResetCameraThread assigns it first for this reason. The reset control passed is
              // Reset.
              mEyeThreadClassObject.SendDistanceBetweenImages_FullEncoderPulses(
                  GD.Settings.TraversingCamera_DistanceBetweenImages_EncoderImpulses,
                  GD.Settings.TraversingCamera_IsHardwareFullResolutionMode,
                  ResetTriggerOffsetControl.Reset);
            }

            // Logged only after all I2C setup and event wiring succeeded; an exception earlier
            // skips this and the thread start.
            nqLog.LogInfo("TubeScanMain.StartCameraThreadClassObject: Controller board initialized.");

            // Raised before the thread starts, so listeners refresh their hardware info as soon as
            // the board is initialised.
            GD.SystemProvider.RaiseUpdateInfosEvent();

            // The camera thread starts only after all settings above have been sent.
            aEyeThreadClassObject.StartCameraThread();

            // Windows attach to the image event only after the thread has started. Windows that
            // are null at this moment are skipped and do not attach later through this method.
            if (GD.SystemSettings.TraversingCameraExpected ||
                GD.StartParams.TcGuiSimulation)
            {
              // subscribe for notifications
              if (traversingCameraWindowWPF != null)
              {
                // Attaches the WPF traversing camera window to the traversing camera image event.
                traversingCameraWindowWPF.AttachToTraversingCameraImageEvent();
              }

              if (traversingCameraControlWindow != null)
              {
                // Attaches the control window to the same image event.
                traversingCameraControlWindow.AttachToTraversingCameraImageEvent();
              }
            }
          }
          else
          {
            // The parameter name is passed first, then the message, following the
            // ArgumentNullException(paramName, message) overload.
            throw new ArgumentNullException("aEyeThreadClassObject", "aEyeThreadClassObject can't be null value");
          }
        }

        /// <summary>
        /// Forwards the trigger offset change unchanged to the traversing camera provider, so its
        /// subscribers see the same resolution flag and pulse count.
        /// </summary>
        private void NotifyUpdateTriggerOffset(bool fullResolution, int encoderPulses)
        {
            GD.SystemProvider.TraversingCamera.RaiseNotifyUpdateTriggerOffsetEvent(fullResolution, encoderPulses);
        }

        /// <summary>
        /// Forwards the new image spacing with its reset instruction to the traversing camera
        /// provider without changing any value.
        /// </summary>
        private void NotifyUpdateDistanceBetweenImages(
            bool fullResolution, 
            int encoderPulses, 
            ResetTriggerOffsetControl resetTriggerOffsetControl)
        {
            GD.SystemProvider.TraversingCamera.RaiseNotifyUpdateDistanceBetweenImagesEvent(
                fullResolution,
                encoderPulses,
                resetTriggerOffsetControl);
        }

        /// <summary>
        /// Forwards the special-mode update, with the current image spacing as an unsigned 16-bit
        /// pulse count, to the traversing camera provider.
        /// </summary>
        private void NotifyUpdateSpecialModes(bool fullResolution, ushort currentDistanceBetweenImages_EncoderPulses)
        {
            GD.SystemProvider.TraversingCamera.RaiseNotifyUpdateSpecialModesEvent(
                fullResolution,
                currentDistanceBetweenImages_EncoderPulses);
        }

        /// <summary>
        /// Replaces the camera object: the old one is stopped without resetting active signals,
        /// then a new one is created and started.
        /// </summary>
        private void ResetCameraThread()
        {
            // Passing false keeps the active signals as they are during the restart, unlike a full
            // stop that passes true.
            StopCameraThread(false);

            // The new object goes into the field before StartCameraThreadClassObject runs, because
            // that method reads the field to send the traversing camera spacing.
            uEyeThreadClass ts = CreateCameraThreadClassObject();
            mEyeThreadClassObject = ts;

            StartCameraThreadClassObject(ts);
        }

        /// <summary>
        /// Does nothing when no camera object exists. Otherwise it stops the thread, unwires the
        /// events and clears the field, so a later start needs a newly created object.
        /// </summary>
        private void StopCameraThread(bool aResetAllActiveSingnals)
        {
            if (mEyeThreadClassObject != null)
            {
                // Both flags are filled by the camera object's StopCameraThread: aStopped decides
                // whether windows detach, and cancelProcessing decides whether live view is
                // stopped here.
                bool aStopped;
                bool cancelProcessing;

                mEyeThreadClassObject.StopCameraThread(out aStopped, out cancelProcessing, aResetAllActiveSingnals);

                // StopLiveView still uses mEyeThreadClassObject, so this must run before the field
                // is set to null below.
                if (cancelProcessing)
                {
                    // The reference image is discarded before live view is stopped.
                    DiscardReferenceImage();
                    StopLiveView(false);
                }

                // These removals mirror the subscriptions in StartCameraThreadClassObject, so the
                // discarded object no longer calls into this form.
                mEyeThreadClassObject.NotifyMachineZeroSpeed -= NotifyMachineZeroSpeed;

                // interface to traversing camera
                mEyeThreadClassObject.NotifyUpdateSpecialModes -= NotifyUpdateSpecialModes;
                mEyeThreadClassObject.NotifyUpdateDistanceBetweenImages -= NotifyUpdateDistanceBetweenImages;
                mEyeThreadClassObject.NotifyUpdateTriggerOffset -= NotifyUpdateTriggerOffset;

                // Clearing the field makes a second call a no-op and lets ResetCameraThread
                // install a new object.
                mEyeThreadClassObject = null;

                // Windows detach from the image event only when the thread reported that it
                // actually stopped; otherwise they stay attached.
                if (aStopped)
                {
                    // unsubscribe for notifications
                    if (traversingCameraWindowWPF != null)
                    {
                        // Detaches the WPF traversing camera window from the traversing camera
                        // image event.
                        traversingCameraWindowWPF.DetachFromTraversingCameraImageEvent();
                    }

                    if (traversingCameraControlWindow != null)
                    {
                        // Detaches the control window from the same image event.
                        traversingCameraControlWindow.DetachFromTraversingCameraImageEvent();
                    }
                }
            }
        }

        #endregion

        // ..............
        #region .... LiveView monitoring
        // ..............

        private void butLiveViewWaitForManualDefectConfirmation()
        {
            // Starts the blinking of the live view button; butLiveView_Click stops it when the
            // operator confirms.
            butLiveViewBlinkingTimer.Start();
        }

        /// <summary>
        /// When a manual defect confirmation is pending, a click only acknowledges it and leaves
        /// acquisition running. Otherwise it resets the repeat counter and toggles live view
        /// according to butLiveViewIsStartButton.
        /// </summary>
        private void butLiveView_Click(object sender, System.EventArgs e)
        {
            if (GD.Production.WaitForManualDefectConfirmation)
            {
                // The acknowledge path stops the blinking, clears the pending flag and restores
                // the stop image, because acquisition is still running.
                butLiveViewBlinkingTimer.Stop();
                GD.Production.WaitForManualDefectConfirmation = false;
                butLiveView.Image = Properties.Resources.button_Stop;
                // Refresh repaints the button at once instead of waiting for the next paint cycle.
                butLiveView.Refresh();
            }
            else
            {
                // The repeat counter restarts at zero on every start or stop click, but not on an
                // acknowledgement click.
                GD.Production.NumberOfRepeatsSinceLastMachineStart = 0;
          
                if (butLiveViewIsStartButton)
                {
                    // Starts acquisition as well as opening the windows, because paused is false.
                    StartLiveView(paused: false);
                }
                else
                {
                    // The defect queue is shown using the current inspection state before live
                    // view is stopped.
                    _inv_ShowDefectQueue(GD.Production.InspectionEnabled);
                    // Called on the GUI thread, so StopLiveView runs directly without Invoke.
                    StopLiveView(aFromOtherThread: false); //; Calls StopCameraThread. Careful: Don't cause a dead lock!
                }
            }
        }

        /// <summary>
        /// Opens the simulation tool window, or brings the existing one to the front.
        /// </summary>
        private void butSimulationDebugView_Click(object sender, EventArgs e)
        {
            // Reuses a single window instance held in simulationToolWindow.
            CreateSimulationToolWindow();
        }

        private void CreateSimulationToolWindow()
        {
            // Only one tool window exists at a time. The Closed handler clears the field, so a
            // click after closing builds a new window with fresh subscriptions.
            if (simulationToolWindow == null)
            {
                // A new WPF window gets its event wiring before it is shown.
                simulationToolWindow = new nqSimulationToolWindow();
                // A WPF window shown modeless from a Windows Forms application needs this call to
                // receive keyboard input.
                ElementHost.EnableModelessKeyboardInterop(simulationToolWindow);
                // The Closed handler clears the field so that the next click builds a new window.
                simulationToolWindow.Closed += SimulationToolWindow_Closed;
                // Stepping, playing and dumping requests from the window are routed to the
                // handlers below.
                simulationToolWindow.EvtStripeForward += SimulationToolWindow_EvtStripeForward;
                simulationToolWindow.EvtPlayCamera += SimulationToolWindow_EvtPlayCamera;
                simulationToolWindow.EvtDumpFinalStop += SimulationToolWindow_EvtDumpFinalStop;

                // Query events return the current camera state and accumulated line count.
                simulationToolWindow.EvtGetCameraState += SimulationToolWindow_EvtGetCameraState;
                simulationToolWindow.EvtGetAccumulatedCameraLine += EvtGetAccumulatedCameraLine;

                // These events feed the window's statistics and let it queue sync-target stop
                // signals.
                simulationToolWindow.EvtGetStatisticParams += SimulationToolWindow_EvtGetStatisticParams;
                simulationToolWindow.EvtSyncTarget += SimulationToolWindow_EvtSyncTarget;
                simulationToolWindow.EvtSyncTarget4 += SimulationToolWindow_EvtSyncTarget4;
                simulationToolWindow.EvtGetCameraToTargetLines += EvtGetCurrentCameraToTarget_lines;
                simulationToolWindow.EvtGetCameraToWasteLines += SimulationToolWindow_EvtGetCameraToWasteLines;

                // Supplies the image of one repeat read from the simulation stream file.
                simulationToolWindow.EvtGetBitmap += SimulationToolWindow_EvtGetBitmap;

                // The window is centred on its owner and shown in the taskbar.
                simulationToolWindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                simulationToolWindow.ShowActivated = true;
                simulationToolWindow.ShowInTaskbar = true;
                // Show returns immediately, so the window is modeless.
                simulationToolWindow.Show();
            }
            else
            {
                // An existing window is made visible again and activated.
                simulationToolWindow.Visibility = Visibility.Visible;
                simulationToolWindow.Activate();
            }
        }

        /// <summary>
        /// Reads one repeat's worth of lines from the simulation stream file, starting at the given
        /// line, and wraps around to the file start when the repeat runs past the end. The line
        /// count of the file is computed once and cached, and the byte buffer is reused across
        /// calls.
        /// </summary>
        private BitmapSource SimulationToolWindow_EvtGetBitmap(long line)
        {
          // Each line holds imageWidth pixels of 4 bytes, matching the Pbgra32 format used by
          // ByteArrayToImage.
          int imageWidth = GD.StartParams.InputSimulationPixelWidth;
          int bytesInALine = imageWidth * 4;
          long linesInSimulationFile;

          // The file length is read only on the first call; later calls keep the cached line count
          // even if the file changes.
          if (simulationFileInfo == null)
          {
            // The file name pattern is used directly as a file path.
            simulationFileInfo = new FileInfo(GD.StartParams.InputSimulationStreamFileNamePattern);
            // Division truncates a trailing partial line. For example, a 40,000,000-byte file with
            // 4,000 bytes per line gives 10,000 lines.
            var d = ((double) simulationFileInfo.Length/ bytesInALine);
            simulationFileLines = (int)d;
          }

          // A negative line counts back from the end. With 10,000 lines, line -10 becomes 9,990,
          // the tenth line before the end.
          if (line < 0)
          {
            // = -10 is just before -1
            line = simulationFileLines + line;
          }
          // Line numbers beyond the file wrap around. For example, 25,000 maps to 5,000 in a
          // 10,000-line file.
          linesInSimulationFile = line % simulationFileLines;

          // The byte offset is computed in long arithmetic to avoid overflow for large files.
          long positionInSimulationFile = (long)linesInSimulationFile * bytesInALine;
          // One image covers the average repeat height, truncated to whole lines.
          int numRepeatLines = (int)GD.Production.DynRepeatHeight.AverageValue;

          long linesFromTop;
          long linesFromStart;
          if (linesInSimulationFile + numRepeatLines <= simulationFileLines)
          {
            linesFromTop = numRepeatLines;
            linesFromStart = 0;
          }
          else
          {
            linesFromTop = simulationFileLines - linesInSimulationFile;
            linesFromStart = numRepeatLines - linesFromTop;
          }

          long length = numRepeatLines * (long)bytesInALine;
          // The buffer only grows. A shorter repeat reuses the larger buffer, and only its first
          // numRepeatLines lines are turned into the image.
          if (repeatBytes == null || repeatBytes.Length < length)
          {
            repeatBytes = new byte[length];
          }

          // The file is opened read-only with read sharing, so other readers of the stream file
          // are not blocked.
          using (FileStream f = File.Open(@GD.StartParams.InputSimulationStreamFileNamePattern, FileMode.Open, FileAccess.Read, FileShare.Read))
          {
            using (BinaryReader r = new BinaryReader(f))
            {
              // The first read starts at the computed line offset and fills the buffer from index
              // 0.
              f.Seek(positionInSimulationFile, SeekOrigin.Begin);
              long length1 = ((long)bytesInALine * linesFromTop);
              r.Read(repeatBytes, 0, (int)length1);
              // The second read happens only in the wrap-around case: it goes back to the file
              // start and appends after the bytes of the first read.
              if (linesFromStart != 0)
              {
                f.Seek(0, SeekOrigin.Begin);
                long length2 = ((long)bytesInALine * linesFromStart);
                r.Read(repeatBytes, (int)length1, (int)length2);
              }
            }
          }
          // The image is built from the start of the reused buffer, with imageWidth columns and
          // numRepeatLines rows.
          return ByteArrayToImage(repeatBytes, imageWidth, numRepeatLines);
        }

        /// <summary>
        /// Wraps raw Pbgra32 bytes into a BitmapSource at 96 dpi with no palette. The array must
        /// hold at least width * 4 bytes for each of the height rows.
        /// </summary>
        private BitmapSource ByteArrayToImage(
            byte[] BArray, 
            int width,
            int height)
        {
            double dpiX = 96;
            double dpiY = 96;
            PixelFormat pixelFormat = PixelFormats.Pbgra32;
            // Bits per pixel are rounded up to whole bytes; for Pbgra32 this gives 32 bits, which
            // is 4 bytes per pixel.
            int bytesPerPixel = (pixelFormat.BitsPerPixel + 7) / 8;
            int bytesPerLine = bytesPerPixel * width;

            // The stride is the exact row length in bytes, so rows have no padding between them.
            BitmapSource imageSource = BitmapSource.Create(
                width,
                height, 
                dpiX, 
                dpiY, 
                pixelFormat, 
                null, 
                BArray, 
                bytesPerLine);

            return imageSource;
        }

        /// <summary>
        /// Reports the accumulated line count of the first entry of AccumulatedLines.
        /// </summary>
        private long EvtGetAccumulatedCameraLine()
        {
            return GD.Statistic.AccumulatedLines[0];
        }

        /// <summary>
        /// Reports the roll's total repeat counter.
        /// </summary>
        private int EvtGetTotalRepeatCounterTotal()
        {
            return GD.Production.ActiveRollDefectHistory.RepeatCounterTotal;
        }

        /// <summary>
        /// Reports the dynamic average repeat height in lines.
        /// </summary>
        private double EvtGetAverageRepeatLength_lines()
        {
            return GD.Production.DynRepeatHeight.AverageValue;
        }

        /// <summary>
        /// Reports the current camera-to-target distance in lines.
        /// </summary>
        private long EvtGetCurrentCameraToTarget_lines()
        {
            return GD.Settings.CurrentCameraToTarget_lines;
        }

        /// <summary>
        /// Reports the number of processed lines.
        /// </summary>
        private long EvtGetProcessedLines()
        {
            return GD.Statistic.ProcessedLines;
        }

        /// <summary>
        /// Returns the processed line count, the total repeat counter and the average repeat height
        /// in a single call.
        /// </summary>
        private void SimulationToolWindow_EvtGetStatisticParams(out long lastInspectedLine, out long lastInspectedRepeat, out double repeatAverageHeight)
        {
            lastInspectedLine = GD.Statistic.ProcessedLines;
            repeatAverageHeight = GD.Production.DynRepeatHeight.AverageValue;
            lastInspectedRepeat = GD.Production.ActiveRollDefectHistory.RepeatCounterTotal;
        }

        private void SimulationToolWindow_EvtSyncTarget(long targetLine, double targetRepeatx, long syncTargetDistanceRepeats)
        {
            //; Note: targetLine is ignored
            //; Same calculation as in TubeScanDefectImageProcessingClass:WorkflowMethodForSyncTarget_5MXXX
            //; But it uses GD rather than EventSender.GD

            double repeatAverageHeight = GD.Production.DynRepeatHeight.AverageValue;
            // The defect and signal queues are cleared before a new stop target is computed.
            ClearDefectAndSignalQueues();

            // The workflow-to-target distance is rounded up to whole repeats. For example, 2,500
            // lines at 1,000 lines per repeat gives 3.
            long workflowToTargetDistanceRepeats = (long)Math.Ceiling((double)
                GD.SystemSettings.QLinkClientConfiguration.WorkflowToTarget_lines / repeatAverageHeight);
            long accummulatedLines = GD.Statistic.AccumulatedLines[0];
            int currentRollMapRepeat = GD.Production.ActiveRollDefectHistory.RepeatCounterTotal;
            long currentProcessedLine = GD.Statistic.ProcessedLines;
            long currentCameraToTarget_lines = GD.Settings.CurrentCameraToTarget_lines;
            // The target is the current repeat plus the lines not yet processed plus the
            // camera-to-target lines, counted in repeats. For example, repeat 120 with 50,000
            // accumulated, 48,000 processed and 7,000 camera-to-target lines at 1,000 lines per
            // repeat gives 129.
            double syncTargetRepeat
                = (double)currentRollMapRepeat + ((double)(accummulatedLines - currentProcessedLine + currentCameraToTarget_lines)
                / repeatAverageHeight);
            // The stop signal is enqueued that many repeats ahead of the target, for example 129 -
            // 3 = 126.
            double enqueueStopSignalOnRepeatNumber = syncTargetRepeat - workflowToTargetDistanceRepeats;

            // The queue is emptied, so only the signal added below remains pending.
            WorkflowFinalStopQueue.Clear();

            // Both the target and the enqueue repeat are shifted by the requested distance. With
            // distance 5, 129 becomes 134 and 126 becomes 131.
            nqWorkflowSignalRepeat signal = new nqWorkflowSignalRepeat
            {
                DistanceSignalToTargetRepeatAtSyncTime = syncTargetDistanceRepeats,
                StopTargetRepeat = syncTargetRepeat + syncTargetDistanceRepeats,
                EnqueueStopSignalOnRepeatNumber = enqueueStopSignalOnRepeatNumber + syncTargetDistanceRepeats
            };
            nqLog.LogInfo("SyncTargetRepeat is {0}", signal.StopTargetRepeat);

            // The signal is added only after its StopTargetRepeat has been logged.
            WorkflowFinalStopQueue.Add(signal);
        }

        /// <summary>
        /// Same computation as SimulationToolWindow_EvtSyncTarget, but it queues four signals. Each
        /// signal shifts the same sync target by its own distance, in the order given.
        /// </summary>
        private void SimulationToolWindow_EvtSyncTarget4(
            long targetLine1, double targetRepeat1, long syncTargetDistanceRepeats1,
            long targetLine2, double targetRepeat2, long syncTargetDistanceRepeats2,
            long targetLine3, double targetRepeat3, long syncTargetDistanceRepeats3,
            long targetLine4, double targetRepeat4, long syncTargetDistanceRepeats4)
        {
            //; Note: Target lines ignored.
            //; Same calculation as in TubeScanDefectImageProcessingClass:WorkflowMethodForSyncTarget_5MXXX
            //; But it uses GD rather than EventSender.GD

            double repeatAverageHeight = GD.Production.DynRepeatHeight.AverageValue;
            // The defect and signal queues are cleared before the common sync target is computed.
            ClearDefectAndSignalQueues();

            // The workflow-to-target distance is rounded up to whole repeats, as in the
            // single-target version.
            long workflowToTargetDistanceRepeats = (long)Math.Ceiling((double)
                GD.SystemSettings.QLinkClientConfiguration.WorkflowToTarget_lines / repeatAverageHeight);
            long accummulatedLines = GD.Statistic.AccumulatedLines[0];
            int currentRollMapRepeat = GD.Production.ActiveRollDefectHistory.RepeatCounterTotal;
            long currentProcessedLine = GD.Statistic.ProcessedLines;
            long currentCameraToTarget_lines = GD.Settings.CurrentCameraToTarget_lines;
            // One base target is shared by all four signals; it is computed once from the current
            // statistics.
            double syncTargetRepeat
                = (double)currentRollMapRepeat + ((double)(accummulatedLines - currentProcessedLine + currentCameraToTarget_lines)
                / repeatAverageHeight);
            // The enqueue repeat is the base target minus the workflow-to-target repeats.
            double enqueueStopSignalOnRepeatNumber = syncTargetRepeat - workflowToTargetDistanceRepeats;

            // The queue is emptied, so only these four signals remain, in the order 1 to 4.
            WorkflowFinalStopQueue.Clear();

            // The first signal is shifted by syncTargetDistanceRepeats1.
            nqWorkflowSignalRepeat signal1 = new nqWorkflowSignalRepeat
            {
                DistanceSignalToTargetRepeatAtSyncTime = syncTargetDistanceRepeats1,
                StopTargetRepeat = syncTargetRepeat + syncTargetDistanceRepeats1,
                EnqueueStopSignalOnRepeatNumber = enqueueStopSignalOnRepeatNumber + syncTargetDistanceRepeats1
            };
            nqLog.LogInfo("SyncTargetRepeat is {0}", signal1.StopTargetRepeat);
            WorkflowFinalStopQueue.Add(signal1);

            // The second signal is shifted by syncTargetDistanceRepeats2.
            nqWorkflowSignalRepeat signal2 = new nqWorkflowSignalRepeat
            {
                DistanceSignalToTargetRepeatAtSyncTime = syncTargetDistanceRepeats2,
                StopTargetRepeat = syncTargetRepeat + syncTargetDistanceRepeats2,
                EnqueueStopSignalOnRepeatNumber = enqueueStopSignalOnRepeatNumber + syncTargetDistanceRepeats2
            };
            nqLog.LogInfo("SyncTargetRepeat is {0}", signal2.StopTargetRepeat);
            WorkflowFinalStopQueue.Add(signal2);

            // The third signal is shifted by syncTargetDistanceRepeats3.
            nqWorkflowSignalRepeat signal3 = new nqWorkflowSignalRepeat
            {
                DistanceSignalToTargetRepeatAtSyncTime = syncTargetDistanceRepeats3,
                StopTargetRepeat = syncTargetRepeat + syncTargetDistanceRepeats3,
                EnqueueStopSignalOnRepeatNumber = enqueueStopSignalOnRepeatNumber + syncTargetDistanceRepeats3
            };
            nqLog.LogInfo("SyncTargetRepeat is {0}", signal3.StopTargetRepeat);
            WorkflowFinalStopQueue.Add(signal3);

            // The fourth signal is shifted by syncTargetDistanceRepeats4.
            nqWorkflowSignalRepeat signal4 = new nqWorkflowSignalRepeat
            {
                DistanceSignalToTargetRepeatAtSyncTime = syncTargetDistanceRepeats4,
                StopTargetRepeat = syncTargetRepeat + syncTargetDistanceRepeats4,
                EnqueueStopSignalOnRepeatNumber = enqueueStopSignalOnRepeatNumber + syncTargetDistanceRepeats4
            };
            nqLog.LogInfo("SyncTargetRepeat is {0}", signal4.StopTargetRepeat);
            WorkflowFinalStopQueue.Add(signal4);

        }

        /// <summary>
        /// Reports the camera-to-waste distance in lines from the QLink client configuration.
        /// </summary>
        private long SimulationToolWindow_EvtGetCameraToWasteLines()
        {
            return GD.SystemSettings.QLinkClientConfiguration.CurrentCameraToWasteDistance_lines;
        }

        /// <summary>
        /// Clears the field so that CreateSimulationToolWindow builds a new window on the next
        /// click.
        /// </summary>
        private void SimulationToolWindow_Closed(object sender, EventArgs e)
        {
            if (simulationToolWindow != null)
            {
                simulationToolWindow = null;
            }
        }

        /// <summary>
        /// Pulses the stripe camera state; does nothing while GD.Vision is null.
        /// </summary>
        private void SimulationToolWindow_EvtStripeForward()
        {
            if (GD.Vision != null)
            {
                GD.Vision.PulseStripeCameraStateSync();
            }
        }

        /// <summary>
        /// The true flag tells the camera state change that it is called from another thread.
        /// </summary>
        private void SimulationToolWindow_EvtPlayCamera()
        {
            ResumeAcquisitionAndActualiseStartButton(true);
        }
        /// <summary>
        /// The queue text is written to the log and also returned to the tool window.
        /// </summary>
        private string SimulationToolWindow_EvtDumpFinalStop()
        {
            string asString = GD.Production.qFinalStop.ToString();
            nqLog.LogInfo("FinalStop queue dump: {0}", asString);
            return asString;
        }

        /// <summary>
        /// Falls back to NotYetStarted while GD.Vision is null.
        /// </summary>
        private uEyeThreadClass.State SimulationToolWindow_EvtGetCameraState()
        {
            return GD.Vision?.GetCurrentStripeCameraState() ?? uEyeThreadClass.State.NotYetStarted;
        }

        /// <summary>
        /// Invalidating forces a repaint, so the Paint handler picks up the new mouse position.
        /// </summary>
        private void butSimulationDebugView_MouseHover(object sender, EventArgs e)
        {
            ((Button)sender).Invalidate();
        }

        /// <summary>
        /// Repaints when the mouse leaves, so the border and fill switch back.
        /// </summary>
        private void butSimulationDebugView_MouseLeave(object sender, EventArgs e)
        {
            ((Button)sender).Invalidate();
        }

        /// <summary>
        /// Repaints when the mouse enters, so the border and fill switch over.
        /// </summary>
        private void butSimulationDebugView_MouseEnter(object sender, EventArgs e)
        {
            ((Button)sender).Invalidate();
        }

        /// <summary>
        /// Paints the button by hand. The fill and border depend on whether the mouse is over it,
        /// and the text is drawn rotated 90 degrees and centred.
        /// </summary>
        private void butSimulationDebugView_Paint(object sender, PaintEventArgs e)
        {
            Graphics graph = e.Graphics;
            Button butSender = (Button)sender;

            // With the mouse outside, the button is filled with MouseOverBackColor and gets a red
            // outset border. With the mouse inside, it is filled with BackColor and gets a green
            // inset border.
            if (!butSender.ClientRectangle.Contains(butSender.PointToClient(Control.MousePosition)))
            {

                using (SolidBrush brush = new SolidBrush(butSender.FlatAppearance.MouseOverBackColor))
                {
                    graph.FillRectangle(brush, butSender.ClientRectangle);
                }
                ControlPaint.DrawBorder(e.Graphics, butSender.ClientRectangle, Color.Red, 3, ButtonBorderStyle.Outset,
                                                                           Color.Red, 3, ButtonBorderStyle.Outset,
                                                                           Color.Red, 3, ButtonBorderStyle.Outset,
                                                                           Color.Red, 3, ButtonBorderStyle.Outset);
            }
            else
            {
                using (SolidBrush brush = new SolidBrush(butSender.BackColor))
                {
                    graph.FillRectangle(brush, butSender.ClientRectangle);
                }

                ControlPaint.DrawBorder(e.Graphics, butSender.ClientRectangle, Color.Green, 3, ButtonBorderStyle.Inset,
                                                                           Color.Green, 3, ButtonBorderStyle.Inset,
                                                                           Color.Green, 3, ButtonBorderStyle.Inset,
                                                                           Color.Green, 3, ButtonBorderStyle.Inset);
            }
            // Calculate text's size
            var textSize = graph.MeasureString(butSender.Text, butSender.Font);

            // After the 90-degree turn, text runs downward and its height extends to the left, so
            // the origin is moved half the text height right of centre and half the text width
            // above centre. For a 40 by 200 button and 100 by 16 text this gives (28, 50).
            graph.TranslateTransform(
                ((Button)sender).ClientRectangle.Width / 2f + textSize.Height / 2,
                ((Button)sender).ClientRectangle.Height / 2f - textSize.Width / 2);
            // The rotation is applied after the translation, so it turns the text around the new
            // origin.
            graph.RotateTransform(90);

            // Change the text color (requires a SolidBrush)
            using (SolidBrush brush = new SolidBrush(butSender.ForeColor))
            {
                graph.DrawString(butSender.Text, butSender.Font, brush, 0, 0);
            }

        }
        #endregion

        #region .... Start / Stop
        /// <summary>
        /// Hides the defect queue, resumes acquisition unless paused, opens the strobe window when
        /// licensed, and then creates the dynamic roll map window and the defect queues.
        /// </summary>
        private void StartLiveView(bool paused = false)
        {

          // The defect queue is hidden before acquisition resumes.
          _inv_HideDefectQueue();

          // With paused set, the windows are prepared but the camera state and start button are
          // not changed.
          if (!paused)
          {
            ResumeAcquisitionAndActualiseStartButton(aFromOtherThread: false); //; Running in same thread anyway: butLiveView_Click
          }

          // Open WPF Strobe Window
          if (tsProductionLicense.LicenseFeatureWebMonitoring &&
              tsProductionLicense.IsMultiMonitorSupportEnabled)
          {
            // Only one strobe window is created; its Closed handler clears the field so a later
            // start creates it again.
            if (strobeWindowWPF == null)
            {
                // A new strobe window is created and wired before it is shown.
                strobeWindowWPF = new StrobeWindowWPF();
                // Keyboard input for the modeless WPF window hosted by this form needs this
                // interop call.
                ElementHost.EnableModelessKeyboardInterop(strobeWindowWPF);
                strobeWindowWPF.Closed += strobeWindowWPF_Closed;
                // The window is registered as a bookmarks presenter; the Closed handler
                // unregisters it.
                BookmarksPresentersRegistrarInstance.RegisterPresenter(strobeWindowWPF);
                strobeWindowWPF.Show();
                // In developer mode, a window at left position 0 is moved to x = 1024. In every
                // other case, including developer mode with a non-zero position, the window is
                // maximised.
                if (GD.Production.DeveloperMode && strobeWindowWPF.Left == 0)
                {
                    strobeWindowWPF.Left = 1024;
                }
                else
                {
                  strobeWindowWPF.WindowState = System.Windows.WindowState.Maximized;
                }

            }
            // The live image rotation is applied whenever the licence condition holds, for a new
            // or an existing window.
            _inv_WPFRotateLiveImage();
          }

            // Create the Dynamic Roll Map Window
            CreateDynamicRollMapWindow();
            // The defect queues are created after the dynamic roll map window.
            CreateDefectQueues();
        }

        /// <summary>
        /// Switches the button to its stop image and sets the stripe camera to Running;
        /// mEyeThreadClassObject must be set before this is called.
        /// </summary>
        private void ResumeAcquisitionAndActualiseStartButton(bool aFromOtherThread = false)
        {
            // The flag makes the next click of the live view button stop live view.
            butLiveViewIsStartButton = false;
            butLiveView.Image = Properties.Resources.button_Stop;
            butLiveView.Refresh();
            mEyeThreadClassObject.ChangeStripeCameraStateSync(uEyeThreadClass.State.Running, aFromOtherThread); //; TubeScanDefectImageProcessingClass.RollMapDefectImageProcessor_PreProcessDefectImageDataEvent_ImageProcessor
                                                                                       //; uEyeThreadClass.StripeCameraThread: this.stateActOnAcquisitionController(this.StripeCameraState); //; Open the gate at hardware
        }

        /// <summary>
        /// Restores the start button, clears any pending defect confirmation, pauses the stripe
        /// camera if its thread is running, and resets the speed statistic. When called from a
        /// worker thread, it runs itself again on the GUI thread.
        /// </summary>
        private void StopLiveView(bool aFromOtherThread = false)
        {
            // Invoke blocks the caller until the GUI thread has finished, so a caller holding
            // something the GUI thread waits for would deadlock here.
            if (InvokeRequired)
            {
              Invoke(new Action(() => { StopLiveView(aFromOtherThread); })); //; Ensure we run on GUI thread
              return;
            }
            // The button state is reset even when the camera thread is not running.
            butLiveViewIsStartButton = true;
            butLiveViewBlinkingTimer.Stop();
            GD.Production.WaitForManualDefectConfirmation = false;
            butLiveView.Image = Properties.Resources.button_Start;
            butLiveView.Refresh();
            // The camera state is changed only while the watchdog reports a running stripe camera
            // thread.
            if (tsThreadWatchDog.IsStripeCameraThreadRunning)
            {
                mEyeThreadClassObject.ChangeStripeCameraStateSync(uEyeThreadClass.State.Paused, aFromOtherThread); //; uEyeThreadClass.StripeCameraThread: this.stateActOnAcquisitionController(this.StripeCameraState); //; Close the gate at hardware
                // In simulation, after a 100 ms pause, zero machine speed is reported directly.
                if (GD.StartParams.UseSimulation)
                {
                    Thread.Sleep(100);
                    NotifyMachineZeroSpeed();
                }
            }
            // The average machine speed statistic is reset on every stop.
            GD.Statistic.ResetAverageMachineSpeedStatistic();
        }

        /// <summary>
        /// Unwires and unregisters the closed window and clears the field, so StartLiveView creates
        /// a new one next time.
        /// </summary>
        void strobeWindowWPF_Closed(object sender, System.EventArgs e)
        {
            strobeWindowWPF.Closed -= strobeWindowWPF_Closed;
            BookmarksPresentersRegistrarInstance.UnregisterPresenter(strobeWindowWPF);
            strobeWindowWPF = null;
        }

        #endregion

        #region .... Turn off

        /// <summary>
        /// Shows the existing exit window above all other windows instead of creating a new one.
        /// </summary>
        private void butTurnOff_Click(object sender, System.EventArgs e)
        {
            exitWindow.TopMost = true;
            exitWindow.Show();
        }
        #endregion


        #region .... Inspection
        /// <summary>
        /// Inspection is activated only when it is currently off and sync correction is on; in
        /// every other case the click deactivates it.
        /// </summary>
        private void button_Inspection_Click(object sender, System.EventArgs e)
        {
            if (
              GD.Production.InspectionEnabled ||
              !GD.Production.SyncCorrectionEnabled
               )
            {
                // The arguments passed here are true and false.
                DeactivateInspection(true, false);
            }
            else
            {
                // The argument passed here is false.
                ActivateInspection(false);
            }
        }



        #endregion

        // ..............
        #region .... Setup
        // ..............

        private void butSetup_Click(object sender, EventArgs e)
        {
            // Access is granted without a code when none is configured or when the settings window
            // is already on the desktop.
            bool allowClick = string.IsNullOrWhiteSpace(GD.Settings.SettingsDlgCode) || (settingsWindow != null && settingsWindow.OnDesktop);

            // When access is not yet granted, the configured code is known to be non-blank, so the
            // ToUpper call on it below cannot meet a null.
            if (!allowClick)
            {
                // Ask for code
                string inputCode = nqTextKeyboard.GetStringFromTextKeyboard(null, "Code");

                // A null input, when the keyboard returns nothing, leaves access denied and shows
                // no message.
                if (inputCode != null)
                {
                    // The comparison ignores letter case through ToUpper, so "abc" matches "ABC".
                    if (inputCode.ToUpper() == GD.Settings.SettingsDlgCode.ToUpper())
                    {
                        allowClick = true;
                    }
                    else
                    {
                        // A wrong code shows the denial message and leaves the settings window
                        // closed.
                        nqMessageBox.Show(UserMessages.INCORRECT_CODE_ACCESS_DENIED, nqMessageBox.nqMessageBoxButtons.OK);
                    }
                }
            }

            if (allowClick)
            {
                // The dynamic windows are minimised after the settings window is shown, and the
                // settings window is then brought to the front.
                settingsWindow.Show();
                MinimizeDynamicWindows();
                settingsWindow.BringToFront();

            }
        }
        #endregion

        // ..............
        #region .... Syn Correction handling
        // ..............

        private void SetSyncCorrection(bool enableSyncCorrection, bool enableButton)
        {
            // Can be called from any thread; it re-invokes itself on the GUI thread and blocks the
            // caller until it has run.
            if (InvokeRequired)
            {
                Invoke(new Action(() => { SetSyncCorrection(enableSyncCorrection, enableButton); })); //; Ensure we run on GUI thread
                return;
            }

            // The button's enabled state and its image are set independently, so the button can
            // show on or off while it is disabled.
            this.button_SyncCorrection.Enabled = enableButton;
            this.button_SyncCorrection.Image =
                enableSyncCorrection ? Properties.Resources.butSyncOn : Properties.Resources.butSyncOff;

            // The production flag is changed only after the button has been updated.
            GD.Production.SyncCorrectionEnabled = enableSyncCorrection;

            // Reset accumulated values after Syn Correction is turned off
            if (!enableSyncCorrection)
            {
                // Turning sync correction off also clears the accumulated values; turning it on
                // keeps them.
                GD.Production.ResetAccumulatedValues();
            }
        }
        #endregion

    }
}

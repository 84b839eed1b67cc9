/*
 * Handles the main form's reactions to production, machine-stop, system-provider, camera and debug
 * events, its two-pass shutdown, and the long start-up sequence run after global data is loaded.
 * InitializeAfterGDLoad resets the cached strobe-window and roll-map state, subscribes to
 * settings, statistic, provider and traversing-camera events, and creates the settings windows. It
 * then creates and initializes the camera thread object, checks the system time and camera count,
 * installs the license interface, and, depending on the license result and production flags,
 * starts the camera, roll-map, recording and processing threads. Closing cancels the first
 * request, terminates system threads on a worker thread, and closes again once shouldOnlyClose is
 * set. RetainLaneState snapshots the lanes so that LanesHaveChanged can later compare against
 * them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using System.Windows.Forms;
using System.Windows.Forms.Integration;
using System.Windows.Interop;
using System.Windows.Media;
using Native;
using TubeBase;
using TubeContracts.Structs;
using LANEstruc = TubeBase.LANEstruc;
using TubeForms;
using TubeHardware;
using TubeHardware.StepperMotor.Parameters;
using TubeRecorder;
using TubeStorage;
using TubeSystem.Objects;
using TubeSystem.StateManager.Production;
using TubeWpfControls;
using TubeSystem;
using TubeSystem.StateManager;

namespace TubeScan
{
    // ReSharper disable once InconsistentNaming
    /// <summary>
    /// Main class of the TubeScan program.
    /// </summary>
    public partial class TubeScanMain : Form, nqIHardwareInfo
    {
        #region SystemSettings
        
        #region Registration Sample Zone
        
        /// <summary>
        /// Called after panel_RegistrationSampleZone's Location was changed, to recompute GD.SystemSettings.mRegistrationSampleZoneX and GD.SystemSettings.mRegistrationSampleZoneY.
        /// </summary>
        private void OnRegistrationZoneLocationChangedByZoomWindow(Point newLocation)
        {
            // When the live image is rotated, the repeat offset is measured from the other end of
            // the corrected repeat height. Example: a corrected height of 1000 lines and
            // CameraRepeatY of 200 give 800; without rotation the value stays 200.
            var height = GD.Settings.RotateLiveImage ? GD.Settings.CameraRepeatHeightCorrected_lines - GD.Production.CameraRepeatY : GD.Production.CameraRepeatY;
            // Converts zoom-window coordinates to panel coordinates. The border is subtracted, the
            // repeat offset is added to Y, and the result is scaled by the user-control window
            // scale; the int casts truncate. Example: X=110, border width 10 and width scale 0.5
            // give a panel X of 50.
            panel_RegistrationSampleZone.Location = new Point((int)((newLocation.X - GD.Settings.RegistrationSampleZoneBorderWidth) * GD.Settings.UserControlWindowScaleWidth), (int)((height - GD.Settings.RegistrationSampleZoneBorderHeight + newLocation.Y) * GD.Settings.UserControlWindowScaleHeight));
            // Runs after the Location assignment so the recomputation reads the panel's new
            // position.
            RecomputeRegistrationSampleZoneXAndRegistrationSampleZoneYAfter_panel_RegistrationSampleZone_LocationHasChanged();
        }


        #endregion // Registration Sample Zone
        #endregion // SystemSettings
                
        #region ProductionStateChanged

        /// <summary>
        /// Called by GD.Production.State after the state has been changed.
        /// </summary>
        private void ProductionStateManager_StateChanged(IProductionState obj)
        {
            // Buttons are enabled in every state except InProduction, tested by comparison with
            // the ProductionStates.InProduction instance.
            var buttonsEnabled = obj != ProductionStates.InProduction;
            butSetRepeatLength.Enabled = buttonsEnabled;
            butImagesPerLane.Enabled = buttonsEnabled;
            butSetNoOfLanes.Enabled = buttonsEnabled;
            // Lane controls need both conditions: the system is not in production and inspection
            // is enabled.
            LaneControlsSetEnabledState(buttonsEnabled && GD.Production.InspectionEnabled);
            
            // The optional windows receive the inverted flag (true while in production); each is
            // skipped when it has not been created.
            if (dynamicRollMapWindow != null)
            {
                dynamicRollMapWindow.setProductionState(!buttonsEnabled);
            }
            if (totalCountWindow != null)
            {
                totalCountWindow.setProdutionState(!buttonsEnabled);
            }
        }

        #endregion //ProductionStateChanged

        #region MachineStopChanged
        
        /// <summary>
        /// Called by GD.Production.State after the machine stop state was changed. <see cref="MachineState"/>
        /// </summary>
        private void Production_MachineStoppedStateChanged(bool machineStopped)
        {
            // Only the transition to stopped has an effect here; a restart (false) does nothing.
            if (machineStopped)
            {
                DefectsDataInstance.UpdateAllToMaximum();
            }
        }
        
        #endregion // MachineStopChanged

        #region SystemSettings

        #region RequestStrobeWindowUpdateEvent
        
        /// <summary>
        /// Occurs by reset the settings.
        /// </summary>
        private void SystemProvider_RequestStrobeWindowUpdateEvent()
        {
            // Re-renders the strobe window from whichever source last filled it, reusing the
            // cached arguments that InitializeAfterGDLoad resets. Any other source value,
            // including the default, leaves the window unchanged.
            switch (this.lastStrobeWindowImageSource)
            {
                default:
                    return;
                case StrobeWindowImageSource.DefectQueue:
                    ShowDefectQueueImage(wasDefectInShowDefectQueueImage, regXInShowDefectQueueImage);
                    return;
                case StrobeWindowImageSource.RollmapDefect:
                    ShowRollmapDefectImage(lastRollMapFreezeTask);
                    return;
                case StrobeWindowImageSource.LiveImage:
                    RestoreFromLiveImage();
                    return;
            }            
        }

        #endregion // RequestStrobeWindowUpdateEvent

        #region RefreshReferenceImageEvent

        /// <summary>
        /// Occurs by change the camera gain.
        /// </summary>
        private void SystemProvider_RefreshReferenceImageEvent()
        {
            // Delegates to _inv_ShowNewReference to redraw the reference image.
            _inv_ShowNewReference();
        }

        #endregion // RefreshReferenceImageEvent

        #region BeforeDialogShownEvent
        private void SystemProvider_BeforeDialogShownEvent()
        {
            // Invoke is synchronous, so the raising thread waits until the dynamic windows are
            // minimized before the dialog proceeds.
            if (InvokeRequired)
            {
                Invoke(new Action(SystemProvider_BeforeDialogShownEvent));
                return;
            }
            MinimizeDynamicWindows();
        }
        #endregion // BeforeDialogShownEvent

        #region AfterDialogClosedEvent
        private void SystemProvider_AfterDialogClosedEvent(string name)
        {
            // Only the dialog named "RepeatOverflowWindow" is handled; null, blank or any other
            // name returns before any marshalling.
            if(string.IsNullOrWhiteSpace(name) || name != "RepeatOverflowWindow")
                return;
            if (InvokeRequired)
            {
                // The lambda captures name so the call on the UI thread passes the same filter.
                Invoke(new Action(()=> SystemProvider_AfterDialogClosedEvent(name)));
                return;
            }
            dynamicRollMapWindow?.VisualRestore();
            // The measurement results window is shown again only when distance monitoring has
            // visible content, inspection is enabled and the window exists.
            if (distanceMonitoring.HasVisibleContent && GD.Production.InspectionEnabled && measurementResultsWindow != null)
                measurementResultsWindow.Show();
        }
        #endregion // AfterDialogClosedEvent

        #region CreateNewDistanceMonitoringResultFile

        /// <summary>
        /// Occurs when resuming the machine from stop.
        /// </summary>
        private void SystemProvider_CreateNewDistanceMonitoringResultFile()
        {
            // Resets the distance-monitoring CSV result file.
            distanceMonitoring.ResetCsvFile();
        }

        #endregion // CreateNewDistanceMonitoringResultFile
        #region MeasurementZoneSettingsChangedEvent
        /// <summary>
        /// Occurs by change the measurement zone settings.
        /// </summary>
        private void SystemProvider_MeasurementZoneSettingsChangedEvent()
        {
            // Without measurement settings there is nothing to build zones from, so the existing
            // zones are left as they are.
            if (GD.Settings.mMeasurementSettings == null)
                return;
            CreateDistanceMonitoringZones();
        }

        #endregion //MeasurementZoneSettingsChangedEvent

        #endregion // SystemSettings

        #region Debug

        #region EmergencyGenerateDefects

        /// <summary>
        /// Occurs after clicking the debug button for generating a defective display.
        /// </summary>
        private void Debug_EmergencyGenerateDefects(int count)
        {
            // Forwards the count to the camera thread object and logs the activation in the debug
            // output box.
            mEyeThreadClassObject.SetEmergencyGenerateDefects(count);
            DebugOutput.tbxBestMatch.AppendText(string.Format("Activate emergency defect generation for {0} errors.\r\n", count));
        }

        #endregion // EmergencyGenerateDefects

        #region EmergencySaveImages

        /// <summary>
        /// Occurs after clicking the debug button for activation to save the displayed images locally.
        /// </summary>
        private void Debug_EmergencySaveImages(int count)
        {
            // Unlike defect generation, the count is only stored in a field of this form and is
            // not passed to the camera thread object.
            mEmergencySaveImages = count;
            DebugOutput.tbxBestMatch.AppendText(string.Format("Activate emergency image save for {0} errors.\r\n", count));
        }

        #endregion // EmergencySaveImages

        #endregion // Debug

        #region RegistrationControl

        #region SyncLedsCalibrationCompleteEvent
        /// <summary>
        /// Called after the software trigger led's calibration on the stripe camera is complete.
        /// </summary>
        private void TraversingCamera_SyncLedsCalibrationCompleteEvent()
        {
            // BeginInvoke queues the call and returns, so the camera thread raising the event is
            // not blocked.
            if (this.InvokeRequired)
            {
                this.BeginInvoke(new Action(TraversingCamera_SyncLedsCalibrationCompleteEvent));
                return;                
            }
            // The handler unsubscribes itself, so it acts only on the first completion after it
            // was attached.
            GD.SystemProvider.TraversingCamera.SyncLedsCalibrationCompleteEvent -= TraversingCamera_SyncLedsCalibrationCompleteEvent;
            // The window is closed and the field cleared, so a later call finds null and does not
            // close it again.
            if (LedStartupCalibrationWindow != null)
            {
                LedStartupCalibrationWindow.Close();
                LedStartupCalibrationWindow = null;
            }
        }
       

        #endregion // SyncLedsCalibrationCompleteEvent

     
        #endregion // RegistrationControl

        #region On Form Closing
        
        /// <summary>
        /// Cancels the first close request and closes the form after the system threads have been terminated.
        /// </summary>
        private void TubeScanMain_FormClosing(object sender, FormClosingEventArgs e)
        {
            // On the first pass shouldOnlyClose is false, so the close is cancelled. A thread is
            // started that runs TerminateSystemThreadsThreadBody and then Continuaion_FormClosing,
            // and the form closes only after the second pass.
            if (!shouldOnlyClose)
            {
                e.Cancel = true;
                var terminateSystemThreadThread = nqSystemThreadsTerminationThreadFactory.Instance.CreateThread(TerminateSystemThreadsThreadBody, Continuaion_FormClosing);
                terminateSystemThreadThread.Start();
                return;
            }
            
        }

        /// <summary>
        /// Keeps the thread calling schema and calls the <see cref="_FormClosing"/> method
        /// </summary>
        /// <param name="aThreadId"></param>
        private void Continuaion_FormClosing(Int32 aThreadId)
        {
            // Posts _FormClosing asynchronously through the current synchronization context
            // instead of calling it inline; _FormClosing still marshals itself to the UI thread if
            // needed.
            SynchronizationContext.Current.Post(state => _FormClosing(), null);
        }

        private void _FormClosing()
        {
            if (InvokeRequired)
            {
                Invoke(new Action(_FormClosing));
                return;
            }
            // The flag is set before Close, so the FormClosing handler raised by this Close lets
            // the form close instead of starting another termination thread.
            shouldOnlyClose = true;
            this.Close();
        }

        #endregion // On Form Closing

        #region InitializeAfterGDLoad

        /// <summary>
        /// Must run once per form instance: a second call throws because the camera thread object
        /// already exists. Several steps depend on outputs of InitCameras, so their order matters,
        /// and threads are started only for the two license results handled below.
        /// </summary>
        private void InitializeAfterGDLoad(bool attachToProductionEvents)
        {
            // Remember last selection in roll map to ensure that no updates take place with the same information
            this.lastDefectSelectedDefectStorageIndex = -1;
            // A value of -1 marks no selection, so the first real roll-map selection always counts
            // as new.
            this.lastDefectSelectedEventStorageIndex = -1;
            // Clears the cached arguments that SystemProvider_RequestStrobeWindowUpdateEvent
            // reuses to redraw the strobe window.
            this.queueDefectImageSnapshot = null;
            this.wasDefectInShowDefectQueueImage = false;
            this.regXInShowDefectQueueImage = 0;
            this.lastRollMapFreezeTask = null;

            // Creates a default enhancement configuration when none was loaded, so later code
            // finds a non-null object.
            if (GD.SystemSettings.DefectViewEnhancementConfiguration == null)
                GD.SystemSettings.DefectViewEnhancementConfiguration = new TubeBase.SystemSettings.nqSystemSettingsDefectViewEnhancement();
            
            GD.Production.VisualDefectEnhancement = new nqVisualDefectEnhancement();
            // The simulation debug button appears only when the program was started in simulation
            // mode.
            butSimulationDebugView.Visible = GD.StartParams.UseSimulation;
            label_Version.Text = "Version: " + nqTubeScanVersion.TubeScanVersion;
            
             
            
            this.Update_LengthUnit_butSetRepeatLength_Text();
            // Lane count and images-per-lane buttons show their current setting values as text.
            butSetNoOfLanes.Text = Convert.ToString(GD.Settings.NumberOfLanes);
            butImagesPerLane.Text = Convert.ToString(GD.Settings.ImagesPerLane);
            
            UpdateCountersTexts();
            HandleBackgroundImage();

            // Settings and statistic subscriptions are made on every call, independent of
            // attachToProductionEvents.
            GD.Settings.NeedReferenceImageViewRefresh += GD_Settings_NeedReferenceImageViewRefresh;
            GD.Settings.CountModeChanged += GD_Settings_CountModeChanged;
            GD.Settings.NumberOfLanesChanged += GD_Settings_NumberOfLanesChanged;
            GD.Statistic.NewStoreStripeStatisticEvent += _inv_Statistic_NewStoreStripeStatisticEvent;
             GD.Statistic.NewGuiFrameTimeStatisticEvent += _inv_Statistic_NewGuiFrameTimeStatisticEvent;
            GD.Statistic.NewRegistrationHistogramMethodStatisticEvent += _inv_Statistic_NewRegistrationHistogramMethodStatisticEvent;
            GD.Statistic.NewRegistrationNCCMethodStatisticEvent += _inv_Statistic_NewRegistrationNCCMethodStatisticEvent;
            GD.Statistic.NewInspectionStatisticEvent += _inv_Statistic_NewInspectionStatisticEvent;
            GD.Statistic.NewProcessNewStripesStatisticEvent += _inv_Statistic_NewProcessNewStripesStatisticEvent;
            GD.Statistic.NewLineLagStatisticEvent += _inv_Statistic_NewLineLagStatisticEvent;
            GD.Statistic.NewDataOverrunEvent += _inv_Statistic_NewDataOverrunEvt;
            GD.Statistic.ResetStatusLedEvent += _inv_Statistic_ResetStatusLedEvent;
            GD.StatisticFI.fiCollectedStatisticEvent += _inv_StatisticFI_fiCollectedStatisticEvent;


            GD.SystemProvider.GrabNewReferenceImageEvent += SystemProvider_GrabNewReferenceImageEvent;
            GD.SystemProvider.GrabNewReferenceImageSequenceEvent += SystemProvider_GrabNewReferenceImageSequenceEvent;
            GD.SystemProvider.DiscardReferenceImageEvent += SystemProvider_DiscardReferenceImageEvent;
            GD.SystemProvider.DiscardReferenceImageSequenceEvent += SystemProvider_DiscardReferenceImageSequenceEvent;
            GD.SystemProvider.DeactivateInspectionEvent += SystemProvider_DeactivateInspectionEvent;
            GD.SystemProvider.UpdateSettingsWindowEvent += SystemProvider_UpdateSettingsWindowEvent;
            GD.SystemProvider.DeactivateInspectionAndDisableInspectionButtonEvent += SystemProvider_DeactivateInspectionAndDisableInspectionButtonEvent;
            GD.SystemProvider.ChangeRollMapAppearanceEvent += SystemProvider_ChangeRollMapAppearanceEvent;
            GD.SystemProvider.ChangeWebViewingSetting += SystemProvider_ChangeWebViewingSetting;
            GD.SystemProvider.LicenseInterfaceInstalledEvent += SystemProvider_LicenseInterfaceInstalledEvent;
            GD.SystemProvider.UpdateInfosEvent += SystemProvider_UpdateInfosEvent;
		    GD.SystemProvider.TraversingCamera.CylinderSettingsChangedEvent += TraversingCamera_CylinderSettingsChangedEvent;
            GD.SystemProvider.TraversingCamera.SendDistanceBetweenImages += TraversingCamera_SendDistanceBetweenImages;
            GD.SystemProvider.TraversingCamera.DebugSendDistanceBetweenImages += TraversingCamera_DebugSendDistanceBetweenImages;
            GD.SystemProvider.TraversingCamera.SetTriggerOffsetInMm += TraversingCamera_SetTriggerOffsetInMm;
            GD.SystemProvider.TraversingCamera.ChangeTriggerOffsetInMm += TraversingCamera_ChangeTriggerOffsetInMm;

            // Production events are attached only when the caller asks for it; the settings,
            // statistic and provider subscriptions above are attached regardless.
            if (attachToProductionEvents)
            {
                GD.Production.EvtErrorDetected += defectQueue_EvtErrorDetected; // needed to enable showing an error detected
                GD.Production.CurrentlyLoadedJobNameChangedEvent += Production_CurrentlyLoadedJobNameChangedEvent;


                GD.Production.ReplaceLiveViewByReferenceImageChanged += Production_ReplaceLiveViewByReferenceImageChanged;
                GD.Production.EvtSetSkipStripe += Production_EvtSetSkipStripe;
                GD.Production.EvtSetSimulationXOffset += Production_EvtSetSimulationXOffset;
                GD.Production.EvtSetMissedTriggerAsEmergencyError += Production_EvtSetMissedTriggerAsEmergencyError;
                GD.Production.EvtAverageValue += Production_EvtAverageValue;
                GD.Production.ReferenceImageChanged += Production_ReferenceImageChanged;
                GD.Production.InspectionHasRunOnLastRepeatChanged += Production_InspectionHasRunOnLastRepeatChanged;
            }

            // Attach to a traversing camera event
            if (GD.SystemSettings.InspectionInactiveOnTraversingMotorRunning_ms >= 0)
            {
                // Stepper-motor start and stop events are only handled when
                // InspectionInactiveOnTraversingMotorRunning_ms is zero or more; a negative value
                // leaves them unsubscribed.
                GD.SystemProvider.TraversingCamera.StepperMotorStarted += TraversingCamera_StepperMotorStarted;
                GD.SystemProvider.TraversingCamera.StepperMotorStopped += TraversingCamera_StepperMotorStopped;
            }

            // The settings window is sized from the reference image width and saves settings when
            // closed.
            settingsWindow = new nqSettingsWindow(this, pictureBox_ReferenceImage.Width) {SaveSettingsOnClose = true};
            settingsWindow.NumberOfParallelFeedsInAlgorithmsChanged += Update_nqAlgorithms_NumberOfFeeds;
            settingsWindow.EventCatchLiveAverageImage += settingsWindow_EventCatchLiveAverageImage;
            settingsWindow.EventLiveAverageImage += settingsWindow_EventLiveAverageImage;
            settingsWindow.EventChangeLeftRightMirrorMode += settingsWindow_EventChangeLeftRightMirrorMode;
            GD.SystemProvider.StripeCameraImageRotationChangedEvent += SystemProvider_StripeCameraImageRotationChanged;
            settingsWindow.EventTerminateSystemThreads += settingsWindow_EventTerminateSystemThreads;
                        
            // Update_nqAlgorithms_NumberOfFeeds is called once directly, because the
            // NumberOfParallelFeedsInAlgorithmsChanged subscription only covers later changes.
            CreateInspectionSettingsWindow();
            Update_nqAlgorithms_NumberOfFeeds();

            // The GUI update timer starts before the camera thread object is created and before
            // any of the checks below can throw.
            GuiUpdateTimer.Start();

            // -------------
            // uEye Threads
            // -------------
            if (mEyeThreadClassObject == null)
            {
                // Creates the camera thread object; an existing one causes an
                // InvalidOperationException instead of being replaced.
                mEyeThreadClassObject = CreateCameraThreadClassObject();
            }
            else
            {
                throw new InvalidOperationException("uEye thread class object already exists.");
            }
            // Rejects a clock more than ten days behind SaveTicks. Example: if SaveTicks is day D,
            // the current time D minus 11 days throws, while D minus 9 days passes.
            if (DateTime.UtcNow.Ticks < GD.SystemSettings.SaveTicks - TimeSpan.TicksPerDay * 10)
            {
                throw new Exception(TubeResources.UserMessages.THE_SYSTEM_TIME_IS_INVALID);
            }
            // Copies the configured I2C register address into the static I2C setting before the
            // cameras are initialized.
            I2C.RegisterAddressForI2COnStripeCamera = GD.SystemSettings.I2CRegisterAddress;

            // The number of cameras found must equal the full expected count exactly; any
            // difference, more or fewer, aborts start-up with both numbers in the message.
            int numberOfCamerasFound = nqEye.GetNumberOfCameras(GD.StartParams.IsUseRealCameras, GD.Settings.GetFullNumberOfCamerasExpected());
            if (numberOfCamerasFound != GD.Settings.GetFullNumberOfCamerasExpected())
            {
                throw new Exception(String.Format(TubeResources.UserMessages.WRONG_NUMBER_OF_CAMERAS, GD.Settings.GetFullNumberOfCamerasExpected(), numberOfCamerasFound));
            }

            uint strobeDuration_us;
            // Expert strobe mode uses 64 µs to satisfy the 48 µs lead noted below; every other
            // mode uses 2 µs.
            if (GD.SystemSettings.StrobeMode == nqStrobeMode.Expert)
            {
                // Gain/strobe switching signal must be at least 48µs in advance
                strobeDuration_us = 64;
            }
            else
            {
                // TubeScan 5.2
                strobeDuration_us = 2;
            }

            var stripeCameraColorConversionMode = GD.SystemSettings.BayerFilter.ColorConversionMode;

            var traversingCameraColorConversionMode = GD.SystemSettings.TraversingCameraConfiguration.CameraImage.BayerFilter.ColorConversionMode;

            uint timeOutVFD_ms;
            // Maps byte keys to the serial port type InitCameras uses for them, as labelled by the
            // inline comments.
            var stripeCameraSerialPortSettings = new Dictionary<byte, nqEye.SerialPortType>{
                {
                    100,  // For Stripe Cameras and ECLR
                    nqEye.SerialPortType.sptI2CxCP
                },
                {
                    66, // For TC Cameras
                    nqEye.SerialPortType.sptI2CxLE
                },
                {
                    98,
                    nqEye.SerialPortType.sptI2CxLE
                }
            };

            // Besides initializing the cameras, this call fills StripeWidthPerCamera,
            // timeOutVFD_ms, the traversing camera serial number, the stripe camera sensor height
            // and the traversing camera image size through out and ref arguments. The steps below
            // read those values, so they must follow this call.
            mEyeThreadClassObject.InitCameras(
                stripeCameraSerialPortSettings,
                GD.SystemSettings.StripeCameraConfiguration.ReconnectTimeout_ms,
                CameraSettings.Instance,
                GD.Settings.IlluminationSettingsDigitalStrobe,
                GD.Settings.IlluminationSettingsEagleView, GD.SystemSettings.HardwareDefinition.HasFpgaType5M570,
                GD.Settings.ScanModeInspectionSetting.StripeCamera_EncoderStripeOffset_pulses,
                GD.Settings.StripeCamera_EncoderStripeHeightWithOffset_pulses, strobeDuration_us,
                stripeCameraColorConversionMode,
                traversingCameraColorConversionMode,
                uint.MaxValue,
                GD.Settings.NoOfStripeBuffers,
                GD.Settings.MirrorLeftRight,
                GD.Settings.MirrorUpDown,
                GD.Production.SoftwareTriggerForStripeCamerasEnabled,
                GD.Settings.NumberOfStripeCamerasExpected, GD.Settings.GetFullNumberOfCamerasExpected(),
                out GD.Settings.StripeWidthPerCamera,
                GD.Settings.CameraStripeHeight_lines,
                GD.Settings.ScanModeInspectionSetting.GlobalStripeOffset,
                GD.Settings.StripeOffsets,
                GD.SystemSettings.StripeCameraConfiguration.HiddenCameraAoiExtensionBottom,
                200, out timeOutVFD_ms, GD.StartParams.UseSimulation,
                GD.StartParams.ForceUseRealTraversingCameraDuringSimulation,
                GD.SystemSettings.TraversingCameraExpected, GD.StartParams.TcGuiSimulation,
                GD.Settings.CameraSerialNumberOfTraversingCamera, ref GD.Settings.cameraSerialNumberOfTraversingCamera,
                GD.Settings.CameraSerialNumberOfCameraIDMinus1,
                GD.SystemSettings.CameraMasterGains,
                GD.SystemSettings.CameraGainBoosts, out GD.Settings.CameraSensorHeightOfStripeCameras,
                GD.Settings.NumberOfCameraDriverImageBuffersForTraversingCamera, out GD.SystemSettings.TraversingCameraConfiguration.CameraImage.ImageWidth, out GD.SystemSettings.TraversingCameraConfiguration.CameraImage.ImageHeight,
                GD.Settings.StripeWidthTotal, GD.Settings.MaxCameraRepeatHeight_lines,
                GD.Settings.NumberOfTubeScanImageBuffersForTraversingCamera,
                GD.Settings.ColorSaturationU,
                GD.Settings.ColorSaturationV,
                GD.TCProduction.SoftwareTriggerEnabled,
                GD.Settings.WebViewingSetting.TraversingCameraMirrorLeftRight,
                GD.Settings.WebViewingSetting.TraversingCameraMirrorUpDown,
                GD.SystemSettings.TraversingCameraConfiguration.CameraImage.ColorSaturationU,
                GD.SystemSettings.TraversingCameraConfiguration.CameraImage.ColorSaturationV,
                GD.Settings.TraversingCameraCameraMasterGainFactor,
                GD.SystemSettings.TraversingCameraConfiguration.StepperMotor,
                GD.SystemSettings.StripeCameraConfiguration.CameraHShift,
                GD.SystemSettings.StripeCameraConfiguration.CameraVShift,
                GD.StartParams.InputSimulationDelayMS, GD.Settings.CameraStripeHeight_lines,
                GD.StartParams.InputSimulationPixelWidth, GD.StartParams.InputSimulationStreamFileNamePattern
            );

            // Only the uEyeScanThreadClass variant gets an averaging task; other implementations
            // skip it.
            if (mEyeThreadClassObject is uEyeScanThreadClass)
                (mEyeThreadClassObject as uEyeScanThreadClass).InitializeAveragingTask();

            // Passes the configured number of missing triggers to the camera thread object.
            mEyeThreadClassObject.SetMissedTriggerAsEmergencyError(GD.SystemSettings.NumberOfMissingTriggerAsEmergencyError);

            // The traversing camera error label is hidden when no traversing camera is expected or
            // none was created.
            if (!GD.SystemSettings.TraversingCameraExpected || mEyeThreadClassObject.TraversingCamera == null)
            {
                label_TraversingCameraErrors.Visible = false;
            }

            // Settings and production are initialized after the cameras because they can depend on
            // the values InitCameras wrote back.
            GD.Settings.InitAfterCameraInitialization();
            GD.Production.InitAfterCameraInitializiation();

            // Reallocates main memory using the stripe width, sensor height and traversing camera
            // image size written by InitCameras.
            this.uEyeThread_ReinitMainMemory(
                GD.Settings.StripeWidthTotal,
                 GD.Settings.MaxCameraRepeatHeight_lines,
                GD.Settings.NumberOfStripeCamerasExpected,
                GD.Settings.StripeWidthPerCamera, 
                GD.Settings.CameraSensorHeightOfStripeCameras,
                GD.Settings.TraversingCamera_MaxDistanceBetweenImages_StripeCameraLines,
                GD.Settings.NumberOfTubeScanImageBuffersForTraversingCamera, 
                GD.SystemSettings.TraversingCameraConfiguration.CameraImage.ImageWidth,
                GD.SystemSettings.TraversingCameraConfiguration.CameraImage.ImageHeight
                );

            // Takes a circular snapshot spanning the whole ring buffer from row 0; it must follow
            // the memory reinitialization so that it covers the new buffer.
            mEyeThreadClassObject.stripedBitmapRingBufferSnapshot = GD.Memory.StripedBitmapRingBuffer.CreateCircularSnapShot(0, GD.Memory.StripedBitmapRingBuffer.Height
                       );
            GD.Settings.CameraIDsSwappedEvent += CameraIDsSwappedEventHandler;
            
            // Re-compute the number of stripe image lines to be skipped
            GD.Production.UpdateNumberOfLinesToSkipFromTopDuringCopyStripe();
            // Calculates stripe-camera color correction from the white-balance buffers and
            // averages, taking the mirroring and backing-bar settings into account.
            mEyeThreadClassObject.CalculateColorCorrForStripeCameras(
                GD.Production.UseWhiteBalanceShadowBuffer,
                GD.Memory.WhiteBalanceBuffer,
                GD.Memory.WhiteBalanceShadowBuffer,
                GD.Settings.WhiteBalBlueAverage,
                GD.Settings.WhiteBalGreenAverage,
                GD.Settings.WhiteBalRedAverage,
                GD.Settings.MirrorUpDown,
                GD.Settings.MirrorLeftRight,
                GD.Settings.ScanModeInspectionSetting.BackingBarIsAngled,
                GD.Settings.GenerateDebugImages);

            // Queues a blob-filter reinitialization task on the shared concurrent task list.
            TubeBase.SequentialTasks.ConcurrentTasks.Add(new ReinitBlobFilterTask());

            // Activate the software protection mechanism.
            LicenseInstallationCode installResult;
            try
            {
                // Parses every serial number with TryParseInt64, drops nulls and zeros, and takes
                // the minimum, or 0 if none remain. Example: {"0","123","45"} gives 45, while
                // {"abc","0"} gives 0.
                long minSerialnumber_CameraIdMinus1 = GD.Settings.CameraSerialNumberOfCameraIDMinus1.Select(t => t.TryParseInt64())
                    .Where(long_t => long_t != null && long_t != 0).Count() > 0 ? GD.Settings.CameraSerialNumberOfCameraIDMinus1.Select(t => t.TryParseInt64())
                    .Where(long_t => long_t != null && long_t != 0).Min() ?? 0 : 0;
                // The minimum only decides which call is made: a positive value passes the full
                // serial list, otherwise null is passed.
                installResult = minSerialnumber_CameraIdMinus1 > 0
                    ? tsLicense.InstallInterface(GD.Settings.CameraSerialNumberOfCameraIDMinus1)
                    : tsLicense.InstallInterface(null);
            }
            catch (BadImageFormatException)
            {
                // A BadImageFormatException becomes this message; every other exception becomes
                // NO_VALID_LICENSE_FOUND. In both cases the original exception is not kept as the
                // inner exception.
                throw new Exception("License protection: License file is stolen or violated.");
            }
            catch (Exception)
            {
                throw new Exception( TubeResources.UserMessages.NO_VALID_LICENSE_FOUND );
            }

            // Create ZoneProcessing instance
            GD.Production.ZoneProcessing = new nqZoneProcessing(
                new List<System.Drawing.Color>()
                {
                    DrawContourCommand.EraseDrawingColor,
                    DrawContourCommand.ContourDrawingColorBefore
                }, 
                DrawPenCommand.PenColorMask);

            // Calls the same handler that is subscribed to LicenseInterfaceInstalledEvent earlier,
            // so the interface state is shown immediately.
            if (installResult == LicenseInstallationCode.InterfaceInstalledProvider)
            {
                // Don't inform user via message box, it's a task of the permanent task bar. 
                // Show the PLC interface state message
                SystemProvider_LicenseInterfaceInstalledEvent();
            }

            // For any install result other than these two, the method returns here without
            // starting the camera thread or any worker thread.
            if (installResult == LicenseInstallationCode.InterfaceInstalledProvider ||
                installResult == LicenseInstallationCode.NoInterfaceAvailable)
            {
                // Refreshes the lane dividers; this is done only for the two license results
                // accepted above.
                RefreshLaneDividers(true);

                measurementResultsWindow = new nqMeasurementResults(271, nqPresentation.MinimizedWindowIconTop, 64);

                // timeOutVFD_ms is written by InitCameras. Above 75 ms, the speed-strobe license
                // shows "Speed Strobe" in the version label and turns monitoring off, and without
                // that license monitoring is turned on. At 75 ms or less, monitoring is off.
                if (timeOutVFD_ms > 75)
                {
                    if (tsProductionLicense.LicenseFeatureSpeedStrobe)
                    {
                        SpeedStobeString = "Speed Strobe";
                        label_Version.Text = string.Format("Version: {0} ({1})",nqTubeScanVersion.TubeScanVersion,SpeedStobeString); 
                 
                        monitorSpeedStrobeOption = false;
                    }
                    else
                    {
                        monitorSpeedStrobeOption = true;
                    }
                    
                }
                else
                {
                    monitorSpeedStrobeOption = false;
                }

                // The camera thread starts only after settings, memory and color correction are in
                // place.
                this.StartCameraThreadClassObject(this.mEyeThreadClassObject);

                // The defect storage file is created first so it can be exposed to the service and
                // handed to the roll-map processing thread.
                if (GD.Production.RunDynamicRollMap)
                {
                    // Create a Data file for storing defect's process key
                    TubeRecorder.DefectFile.nqDefectFile defectFile = GD.Production.CreateDefectStorageFileWrite();
                    ExposeDefectFileToService(defectFile);
                    CreateAndStartDynamicRollMapProcessingThread(defectFile);
                }

                // The snapshot recording thread is created and started only when
                // RunSnapshotRecording is set.
                if (GD.Production.RunSnapshotRecording)
                {
                    //create result recording thread and start
                    this.CreateAndStartSnapshotRecordingThread();
                }

                // In capture-only mode no data processing thread is started.
                if (!GD.Production.CaptureOnly)
                {
                    //create data processing thread and start
                    this.CreateAndStartDataProcessingThread();
                }

                // For QLinkPress licenses, ChangeProductionState is called if the state is in
                // production, and then the roll counter window is created and assigned.
                if (tsProductionLicense.IsQLinkPress)
                {
                    if (GD.Production.State.IsInProduction)
                    {
                        this.ChangeProductionState();
                    }
                    GD.Production.RollCounter = CreateAndReloadWorkflowNetCounterWindow();
                }
            }
        }

        /// <summary>
        /// Stores every current lane in a new array of the same length, which LanesHaveChanged
        /// later compares against.
        /// </summary>
        private void RetainLaneState()
        {
            lanesCompare = new LANEstruc[GD.Settings.Lanes.Length];
            for (int i = 0; i < GD.Settings.Lanes.Length; i++)
            {
                lanesCompare[i] = GD.Settings.Lanes[i];
            }
        }

        /// <summary>
        /// Needs a prior RetainLaneState call, and both arrays need at least NumberOfLanes + 1
        /// entries. The outer lanes' left_pos are checked first and reported through the flag; then
        /// lanes 0 to NumberOfLanes - 1 are compared in full. Example: with 3 lanes, left_pos of
        /// indices 0 and 3 is checked, then indices 0 to 2 are compared; the enabled state and
        /// width at index 3 are never compared.
        /// </summary>
        private bool LanesHaveChanged(ref bool leftMostOrRightMostLaneHasChanged)
        {
            // Special case: a changed position of the leftmost or rightmost lane is reported separately.
            leftMostOrRightMostLaneHasChanged = false;
            if (lanesCompare[0].left_pos != GD.Settings.Lanes[0].left_pos)
            {
                leftMostOrRightMostLaneHasChanged = true;
                return true;
            }
            if (lanesCompare[GD.Settings.NumberOfLanes].left_pos != GD.Settings.Lanes[GD.Settings.NumberOfLanes].left_pos)
            {
                leftMostOrRightMostLaneHasChanged = true;
                return true;
            }



            for (int i = 0; i < GD.Settings.NumberOfLanes; i++)
            {
                if (LaneIsDifferent(lanesCompare[i], GD.Settings.Lanes[i]))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Two lanes differ when their enabled state, left position or width differs; any other
        /// fields are ignored.
        /// </summary>
        private bool LaneIsDifferent(LANEstruc one, LANEstruc other)
        {
            return one.enabled != other.enabled ||
                   one.left_pos != other.left_pos ||
                   one.width != other.width;
        }
        #endregion        
    }
}

/*
 * Two hubs of program-wide events: tsSystemProvider carries the events of windows, settings, jobs
 * and production, and owns one tsTraversingCameraProvider for the traversing camera's motor,
 * calibration, reference sequence and controller messages. Every event here is raised through a
 * public Raise method that passes its arguments on unchanged and does nothing when no handler is
 * subscribed. Handlers run one after another on the raising thread before the Raise method
 * returns, so a slow handler holds up the code that raised the event. An exception thrown by a
 * handler reaches the caller of Raise, and the handlers after it do not run. Apart from the
 * subscriptions, no state is kept.
 */
using System;
using System.Drawing;

using Native;
using TubeHardware;

namespace TubeBase
{
    /// <summary>
    /// The program's own events: windows, settings, jobs and production ask each other through
    /// them, each raised by its Raise method.
    /// </summary>
    public class tsSystemProvider
    {
        /// <summary>
        /// Made together with the provider and never replaced, so code may subscribe to it once and
        /// keep the reference for as long as the provider lives.
        /// </summary>
        public readonly tsTraversingCameraProvider TraversingCamera = new tsTraversingCameraProvider();

        /// <summary>
        /// Raised before a dialog opens; AfterDialogClosedEvent is its counterpart and also hands
        /// the handlers a name string, so handlers can tell which dialog closed.
        /// </summary>
        public event Action BeforeDialogShownEvent;
        public event Action<string> AfterDialogClosedEvent;
        public event Action ChangeRollMapAppearanceEvent;
        /// <summary>
        /// The bool tells the handlers whether the left-right mirror setting is among the changes,
        /// so a handler can skip work that only the mirror requires.
        /// </summary>
        public event Action<nqWebViewingSetting, bool> ChangeWebViewingSetting;
        public event Action CreateNewDistanceMonitoringResultFile;
        /// <summary>
        /// Only one of this event and the next fires on each deactivation:
        /// RaiseDeactivateInspectionEvent chooses one by its bool. A handler that must react to
        /// every deactivation has to subscribe to both, because the other event does not fire.
        /// </summary>
        public event Action DeactivateInspectionEvent;
        public event Action DeactivateInspectionAndDisableInspectionButtonEvent;
        public event Action DefectQueueSwitched;
        public event Action ShowDefectQueueChanged;
        public event Action DiscardReferenceImageEvent;
        public event Action DiscardReferenceImageSequenceEvent;
        public event Action GrabNewReferenceImageEvent;
        public event Action GrabNewReferenceImageSequenceEvent;
        public event Action LicenseInterfaceInstalledEvent;
        /// <summary>
        /// LoadNewJobEvent and LoadNewJobFinishedEvent are raised separately, so handlers of the
        /// start cannot assume the job is already in place; the finishing event carries whether the
        /// live view is to be started again.
        /// </summary>
        public event Action LoadNewJobEvent;
        /// <summary>
        /// A job was loaded; true: the live view ran before and starts again.
        /// </summary>
        public event Action<bool> LoadNewJobFinishedEvent;
        public event Action<string> JobSaved;
        public event Action MeasurementZoneSettingsChangedEvent;
        public event Action RefreshReferenceImageEvent;
        public event Action RepeatLengthChangedEvent;
        public event Action RequestProductionStateChangeEvent;
        public event Action RequestStrobeWindowUpdateEvent;
        public event Action StrobeWindowUpdateCompletedEvent;
        public event Action StripeCameraImageRotationChangedEvent;
        /// <summary>
        /// Carries the suppress flag: true when the image buffer state is not to be shown while the
        /// strobe window changes, false to show it again.
        /// </summary>
        public event Action<bool> StrobeWindowChangeSuppressShowImageBufferStateEvent;
        public event Action StrobeWindowZoomChangedEvent;
        public event Action TCLiveWindowPositionChangedEvent;
        public event Action TargetPositionChanged;
        public event Action CameraToDefectChanged;
        public event Action<bool> ToggleDebugButtons;
        public event Action UpdateInfosEvent;
        public event Action UpdateSettingsWindowEvent;
        public event SenderHandler RollChanged;
        public event Action<int> RewinderRetroSpectChanged;

        /// <summary>
        /// The null-conditional call reads the event's delegate once and invokes that value, so a
        /// handler unsubscribing on another thread cannot cause a null call between the check and
        /// the invoke.
        /// </summary>
        public void RaiseBeforeDialogShownEvent() { BeforeDialogShownEvent?.Invoke(); }
        public void RaiseAfterDialogClosedEventEvent(string aName) { AfterDialogClosedEvent?.Invoke(aName); }
        public void RaiseChangeRollMapAppearanceEvent() { ChangeRollMapAppearanceEvent?.Invoke(); }
        public void RaiseChangeWebViewingSetting(nqWebViewingSetting aSetting, bool aLeftRightMirrorIsChanged) { ChangeWebViewingSetting?.Invoke(aSetting, aLeftRightMirrorIsChanged); }
        public void RaiseCreateNewDistanceMonitoringResultFile() { CreateNewDistanceMonitoringResultFile?.Invoke(); }

        /// <summary>
        /// Inspection stops; aDisableInspectionButton also keeps it from being switched on again.
        /// </summary>
        public void RaiseDeactivateInspectionEvent(bool aDisableInspectionButton)
        {
            (aDisableInspectionButton ? DeactivateInspectionAndDisableInspectionButtonEvent : DeactivateInspectionEvent)?.Invoke();
        }

        public void RaiseDefectQueueSwitched() { DefectQueueSwitched?.Invoke(); }
        public void RaiseShowDefectQueueChanged() { ShowDefectQueueChanged?.Invoke(); }
        public void RaiseDiscardReferenceImageEvent() { DiscardReferenceImageEvent?.Invoke(); }
        public void RaiseDiscardReferenceImageSequenceEvent() { DiscardReferenceImageSequenceEvent?.Invoke(); }
        public void RaiseGrabNewReferenceImageEvent() { GrabNewReferenceImageEvent?.Invoke(); }
        public void RaiseGrabNewReferenceImageSequenceEvent() { GrabNewReferenceImageSequenceEvent?.Invoke(); }
        public void RaiseLicenseInterfaceInstalledEvent() { LicenseInterfaceInstalledEvent?.Invoke(); }
        public void RaiseLoadNewJobEvent() { LoadNewJobEvent?.Invoke(); }
        public void RaiseLoadNewJobFinishedEvent(bool aDoRestartLiveView) { LoadNewJobFinishedEvent?.Invoke(aDoRestartLiveView); }
        public void RaiseJobSaved(string aJobName) { JobSaved?.Invoke(aJobName); }
        public void RaiseMeasurementZoneSettingsChangedEvent() { MeasurementZoneSettingsChangedEvent?.Invoke(); }
        public void RaiseRefreshReferenceImageEvent() { RefreshReferenceImageEvent?.Invoke(); }
        public void RaiseRepeatLengthChangedEvent() { RepeatLengthChangedEvent?.Invoke(); }
        public void RaiseRequestProductionStateChangeEvent() { RequestProductionStateChangeEvent?.Invoke(); }
        public void RaiseRequestStrobeWindowUpdateEvent() { RequestStrobeWindowUpdateEvent?.Invoke(); }
        public void RaiseStrobeWindowUpdateCompletedEvent() { StrobeWindowUpdateCompletedEvent?.Invoke(); }
        public void RaiseStripeCameraImageRotationChangedEvent() { StripeCameraImageRotationChangedEvent?.Invoke(); }
        public void RaiseStrobeWindowChangeSuppressShowImageBufferStateEvent(bool aDoSuppress) { StrobeWindowChangeSuppressShowImageBufferStateEvent?.Invoke(aDoSuppress); }
        public void RaiseStrobeWindowZoomChangedEvent() { StrobeWindowZoomChangedEvent?.Invoke(); }
        public void RaiseTCLiveWindowPositionChangedEvent() { TCLiveWindowPositionChangedEvent?.Invoke(); }
        public void RaiseTargetPositionChanged() { TargetPositionChanged?.Invoke(); }
        public void RaiseCameraToDefectChanged() { CameraToDefectChanged?.Invoke(); }
        public void RaiseToggleDebugButtons(bool aDoShowControls) { ToggleDebugButtons?.Invoke(aDoShowControls); }
        public void RaiseUpdateInfosEvent() { UpdateInfosEvent?.Invoke(); }
        public void RaiseUpdateSettingsWindowEvent() { UpdateSettingsWindowEvent?.Invoke(); }
        /// <summary>
        /// RollChanged is invoked without arguments, so its handlers get nothing about the new roll
        /// and have to read it elsewhere.
        /// </summary>
        public void RaiseRollChanged() { RollChanged?.Invoke(); }
        public void RaiseRewinderRetroSpectChanged(int aValue) { RewinderRetroSpectChanged?.Invoke(aValue); }
    }

    /// <summary>
    /// Carries both the reference sequence buffer and the ring buffer, plus the image index, total
    /// image count, completion flag, the two top lines and the used rows and columns;
    /// RaiseImageSequenceReadyEvent forwards all nine arguments in this order.
    /// </summary>
    public delegate void ImageSequenceReadyHandler(ExclusiveNativeBuffer aReferenceImageSequence, int aCurrentImage, int aTotalImages, bool aComplete,
        ExclusiveNativeBuffer aRingBuffer, int aRepeatTopLine, int aLedCodeTopLine, int aUsedRows, int aUsedColumns);
    /// <summary>
    /// Sets an absolute trigger offset in millimetres with a correction factor, whereas
    /// ChangeTriggerOffsetInMmHandler below carries only a delta and no correction factor; both
    /// also give the distance between images, the full-resolution flag and the encoder resolution.
    /// </summary>
    public delegate void TriggerOffsetInMmHandler(double aTriggerOffset_mm, double aDistanceBetweenImages_mm, bool aIsHardwareFullResolutionMode, double aEncoderResolution_mm, double aCorrectionFactor);
    public delegate void ChangeTriggerOffsetInMmHandler(double aDelta_mm, double aDistanceBetweenImages_mm, bool aIsHardwareFullResolutionMode, double aEncoderResolution_mm);

    /// <summary>
    /// The traversing camera's events: its stepper motor, calibration, reference sequence,
    /// stabilisation and what is sent to its controller.
    /// </summary>
    public class tsTraversingCameraProvider
    {
        public event Action<double> CalibrationReady;
        public event Action CameraPositionCalibrationActivated;
        public event Action CylinderSettingsChangedEvent;
        public event Action ForceTakeNewReferenceImage;
        public event ImageSequenceReadyHandler ImageSequenceReady;
        public event Action ImageStabilizationEnabledChanged;
        public event Action NumberOfReferenceImagesTakenSinceLastProgramResetChanged;
        public event Action<Rectangle> RegistrationAreaChanged;
        /// <summary>
        /// The plain event passes only the reset control; the debug variant below also passes an
        /// explicit pulse count chosen by the caller.
        /// </summary>
        public event Action<ResetTriggerOffsetControl> SendDistanceBetweenImages;
        public event Action<int, ResetTriggerOffsetControl> DebugSendDistanceBetweenImages;
        public event TriggerOffsetInMmHandler SetTriggerOffsetInMm;
        public event ChangeTriggerOffsetInMmHandler ChangeTriggerOffsetInMm;
        /// <summary>
        /// Started carries the target position and Stopped the position reached, both in
        /// millimetres, as RaiseStepperMotorStartedEvent and RaiseStepperMotorStoppedEvent pass
        /// them.
        /// </summary>
        public event Action<double> StepperMotorStarted;
        public event Action<double> StepperMotorStopped;
        public event Action SyncLedsCalibrationCompleteEvent;
        public event NotifyUpdateTriggerOffsetHandler NotifyUpdateTriggerOffset;
        public event NotifyUpdateDistanceBetweenImagesHandler NotifyUpdateDistanceBetweenImages;
        public event NotifyUpdateSpecialModesHandler NotifyUpdateSpecialModes;

        public void RaiseCalibrationReady(double aCurrentPosition_mm) { CalibrationReady?.Invoke(aCurrentPosition_mm); }
        public void RaiseCameraPositionCalibrationActivated() { CameraPositionCalibrationActivated?.Invoke(); }
        public void RaiseCylinderSettingsChangedEvent() { CylinderSettingsChangedEvent?.Invoke(); }
        public void RaiseForceTakeNewreRerenceImageEvent() { ForceTakeNewReferenceImage?.Invoke(); }
        public void RaiseImageStabilizationEnabledChanged() { ImageStabilizationEnabledChanged?.Invoke(); }
        public void RaiseNumberOfReferenceImagesTakenSinceLastProgramResetChanged() { NumberOfReferenceImagesTakenSinceLastProgramResetChanged?.Invoke(); }
        public void RaiseRegistrationAreaChangedEvent(Rectangle aRegistrationArea) { RegistrationAreaChanged?.Invoke(aRegistrationArea); }
        public void RaiseSendDistanceBetweenImagesEvent(ResetTriggerOffsetControl aControl) { SendDistanceBetweenImages?.Invoke(aControl); }
        public void RaiseDebugSendDistanceBetweenImagesEvent(int aPulses, ResetTriggerOffsetControl aControl) { DebugSendDistanceBetweenImages?.Invoke(aPulses, aControl); }
        public void RaiseStepperMotorStartedEvent(double aTargetPosition_mm) { StepperMotorStarted?.Invoke(aTargetPosition_mm); }
        public void RaiseStepperMotorStoppedEvent(double aCurrentPosition_mm) { StepperMotorStopped?.Invoke(aCurrentPosition_mm); }
        public void RaiseSyncLedsCalibrationCompleteEvent() { SyncLedsCalibrationCompleteEvent?.Invoke(); }
        public void RaiseNotifyUpdateTriggerOffsetEvent(bool aFullResolution, int aEncoderPulses) { NotifyUpdateTriggerOffset?.Invoke(aFullResolution, aEncoderPulses); }
        /// <summary>
        /// The distance between images is a ushort here, so the caller must bring it into 0 to
        /// 65535 pulses before raising, unlike the int pulses of the other two notifications.
        /// </summary>
        public void RaiseNotifyUpdateSpecialModesEvent(bool aFullResolution, ushort aDistanceBetweenImages_pulses) { NotifyUpdateSpecialModes?.Invoke(aFullResolution, aDistanceBetweenImages_pulses); }

        /// <summary>
        /// Unlike the trigger offset notification above, this one also hands on a
        /// ResetTriggerOffsetControl alongside the full-resolution flag and the pulse count.
        /// </summary>
        public void RaiseNotifyUpdateDistanceBetweenImagesEvent(bool aFullResolution, int aEncoderPulses, ResetTriggerOffsetControl aControl)
        {
            NotifyUpdateDistanceBetweenImages?.Invoke(aFullResolution, aEncoderPulses, aControl);
        }

        public void RaiseSetTriggerOffsetInMmEvent(double aTriggerOffset_mm, double aDistanceBetweenImages_mm, bool aIsHardwareFullResolutionMode, double aEncoderResolution_mm, double aCorrectionFactor)
        {
            SetTriggerOffsetInMm?.Invoke(aTriggerOffset_mm, aDistanceBetweenImages_mm, aIsHardwareFullResolutionMode, aEncoderResolution_mm, aCorrectionFactor);
        }

        public void RaiseChangeTriggerOffsetInMmEvent(double aDelta_mm, double aDistanceBetweenImages_mm, bool aIsHardwareFullResolutionMode, double aEncoderResolution_mm)
        {
            ChangeTriggerOffsetInMm?.Invoke(aDelta_mm, aDistanceBetweenImages_mm, aIsHardwareFullResolutionMode, aEncoderResolution_mm);
        }

        /// <summary>
        /// Passes the same nine arguments as ImageSequenceReadyHandler declares, in the same order,
        /// to every subscribed handler.
        /// </summary>
        public void RaiseImageSequenceReadyEvent(ExclusiveNativeBuffer aReferenceImageSequence, int aCurrentImage, int aTotalImages, bool aComplete,
            ExclusiveNativeBuffer aRingBuffer, int aRepeatTopLine, int aLedCodeTopLine, int aUsedRows, int aUsedColumns)
        {
            ImageSequenceReady?.Invoke(aReferenceImageSequence, aCurrentImage, aTotalImages, aComplete, aRingBuffer, aRepeatTopLine, aLedCodeTopLine, aUsedRows, aUsedColumns);
        }
    }
}

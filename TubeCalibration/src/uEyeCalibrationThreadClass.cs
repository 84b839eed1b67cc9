/*
 * Adapts the base camera thread for calibration. Each stripe-camera frame goes to the
 * CameraFrameEvent subscribers, and then its buffers are unlocked. Traversing-camera callbacks do
 * nothing, and both speeds are fixed constants. The Tests assembly gets internal access.
 */
using System;

using TubeHardware;
using TubeContracts.Configuration;

// The tests drive the camera thread, which needs no WPF, under Mono.
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Tests")]

namespace TubeCalibration
{
    class uEyeCalibrationThreadClass : uEyeThreadClass
    {
        /// <summary>
        /// Being private, this constructor keeps outside code from creating the class without
        /// camera and motor settings.
        /// </summary>
        private uEyeCalibrationThreadClass()
            : base()
        {
            //do nothing
        }

        public delegate void CameraFrameEventHandler(IntPtr[] lastStripes);
        public event CameraFrameEventHandler CameraFrameEvent;

        public uEyeCalibrationThreadClass(int aNumberOfStripeCamerasExpected,
                                          bool aTraversingCameraExpected,
                                          bool aUseSimulation,
                                          bool aEnableMissingTriggerDetection,
                                          IStepperMotorConfiguration stepperMotorSettings)
            : base(aNumberOfStripeCamerasExpected,
                   aTraversingCameraExpected, aUseSimulation,
                   aEnableMissingTriggerDetection,
                   stepperMotorSettings)
        {
            SpecialCaseDisableCheckI2CReturnCode = true;
        }

        /// <summary>
        /// Subscribers must finish with the stripe pointers inside their handler, because the
        /// buffers are unlocked as soon as it returns. Top lines, missed triggers, timestamp and
        /// the emergency flag are ignored.
        /// </summary>
        protected override void doEventCameraFrame(IntPtr[] aLastStripes, int[] aTopLines, int[] aMissedTriggers, long aHardwareTimestamp, bool aEmergencyError)
        {
            // With no subscriber the event is skipped, but the buffers below are still unlocked.
            if (CameraFrameEvent != null)
            {
                CameraFrameEvent(aLastStripes);
            }
            UnlockAllBuffers(aLastStripes);
        }

        // Calibration starts no traversing camera, so none of its events comes.
        protected override void doEventTraversingCameraThreadInitialized()
        {
        }

        protected override void doEventTraversingCameraThreadFinished()
        {
        }

        protected override void doEventTraversingCameraFrame(IntPtr lastImage)
        {
        }

        protected override double GetCurrentSpeed_m_per_sec()
        {
            // Fixed value: 1000 / 600 ≈ 1.667 m/s, whatever the hardware does.
            return 1000.0 / 600.0;
        }
        protected override double GetMinSpeedMissedTriggerDetect_m_per_sec()
        {
            // 1000 / 1200 ≈ 0.833 m/s, which is half the fixed current speed.
            return 1000.0 / 1200.0;
        }
    }
}

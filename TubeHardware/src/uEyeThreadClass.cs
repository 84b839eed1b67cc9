/*
 * Drives a set of uEye stripe cameras plus an optional traversing camera and its stepper motor,
 * from discovery and configuration through two capture threads to shutdown. InitCameras finds the
 * cameras and assigns them roles by serial number. It then configures sensors, AOIs, triggers and
 * illumination, and calibrates the motor. StartCameraThread then launches a stripe thread and, if
 * expected, a traversing thread. Callers steer each thread only through a volatile desired/current
 * State pair; the state-change methods busy-wait while pumping window messages until the thread
 * catches up. Trigger offset, image distance, special modes and flash durations go to the FPGA
 * over the cameras' I2C link, in encoder pulses derived from millimetres.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows.Forms;
using TubeContracts;
using TubeContracts.Configuration;
using TubeContracts.Enums;
using TubeContracts.Hardware;
using TubeHardware.StepperMotor;
using TubeHardware.StepperMotor.Parameters;
using TubeLog;
using TubeResources;
using TubeSystem;
using TubeSystem.Statistic;
using TubeSystem.Threads.CameraThreads.SmartCamera;

namespace TubeHardware
{
	/// <summary>
	/// Base class for the camera layer. Derived classes receive frames through the abstract doEvent
	/// callbacks and supply machine speed. Stripe cameras live in m_uEyes, indexed by TubeScan
	/// camera ID minus 1, and the traversing camera is held separately.
	/// </summary>
	public abstract class uEyeThreadClass
	{
		#region Constants, Members, Events, Delegates

		/// <summary>
		/// Tunables read by the capture threads. The fields are static and writable, so a change
		/// made through one instance affects every instance.
		/// </summary>
		private static class Const
        {
			/// <summary>
			/// Specifies how many missing trigger signals detected at once shall be considered as an emergency error which
			/// leads to a restart of camera image capturing.
			/// A value of 1 means that a missing trigger signal is already enough to cause an emergency error.
			/// </summary>
			public static int MissedTriggerAsEmergencyError = 1;
			/// <summary>
			/// Timeout for the master camera's WaitForNextImage. A timeout here counts as a machine
			/// stop and makes the stripe loop retry while it is still Running.
			/// </summary>
			public static uint WaitForNextImageMasterCameraTimeout = 1000;
			/// <summary>
			/// Timeout for traversing images. In forced real-camera simulation it also bounds the
			/// wait for a software trigger request, cast to milliseconds for WaitOne.
			/// </summary>
			public static uint WaitForNextImageTraversingCameraTimeout = 1000;
			/// <summary>
			/// Slave cameras are only polled after the master has delivered, so their image should
			/// already be on its way and a short wait suffices. The same value is the poll interval
			/// during reconnect attempts.
			/// </summary>
			public static uint WaitForNextImageSlaveCamerasTimeout = 64;
		}
		#endregion
		#region Parameters and results of camera and stripe production

		/// <summary>
		/// Only IsInspectionEnabled is read here. It decides whether pausing and resuming toggle
		/// the inspection-active output.
		/// </summary>
		private TubeContracts.Hardware.ICameraSettings cameraSettings; 

		/// <summary>
		/// Passed to the real stepper motor built in InitializeTraversingCamera.
		/// </summary>
		private IStepperMotorConfiguration stepperMotorSettings;

		#endregion

		#region Copy memory
		/// <summary>
		/// P/Invoke to the C runtime memcpy. It copies length bytes from pSrc to pDest with memcpy
		/// semantics, so the two regions must not overlap.
		/// </summary>
		[System.Runtime.InteropServices.DllImport("msvcrt.dll", EntryPoint = "memcpy")]
		public static extern void CopyMemory(System.IntPtr pDest, System.IntPtr pSrc, int length);

		#endregion

		#region Abstract members

		/// <summary>
		/// Called once per complete stripe set, with one buffer per stripe camera still locked. The
		/// flag says a missed-trigger emergency was detected on this frame; the restart happens at
		/// the top of the next loop pass.
		/// </summary>
		protected abstract void doEventCameraFrame(IntPtr[] aLastStripes, int[] aTopLines, int[] aMissedTriggers, long aHardwareTimestamp, bool aEmergencyError);
		protected abstract void doEventTraversingCameraThreadInitialized();
		protected abstract void doEventTraversingCameraThreadFinished();
		protected abstract void doEventTraversingCameraFrame(IntPtr lastImage);
		protected abstract double GetCurrentSpeed_m_per_sec();
		protected abstract double GetMinSpeedMissedTriggerDetect_m_per_sec();

		#endregion

		#region UV, EagleView and 5M570 illumination code

		/// <summary>
		/// Backing delegate for TraversingCameraNewImageEvent, exposed as protected so derived
		/// classes can raise it.
		/// </summary>
		protected NewTraversingCameraImageEventHandler _TraversingCameraNewImageEvent;

		public event NewTraversingCameraImageEventHandler TraversingCameraNewImageEvent
		{
			// Synchronized on an instance accessor locks this object, so concurrent add and remove
			// calls cannot lose subscribers.
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
			add
			{
				_TraversingCameraNewImageEvent += value;
			}
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
			remove
			{
				_TraversingCameraNewImageEvent -= value;
			}
		}

		/// <summary>
		/// Settings for the DS illumination. Selected when isEagleView is false, and used by the
		/// legacy 5M240 code paths.
		/// </summary>
		private IIlluminationSettings illuminationSettingsDS = null;
		/// <summary>
		/// Settings for the EagleView illumination, selected when isEagleView is true.
		/// </summary>
		private IIlluminationSettings illuminationSettingsEV = null;
		/// <summary>
		/// Chooses between per-device flash-duration updates for 5M570 and the single legacy I/O
		/// byte for 5M240. Also handed to each camera's SetIllumination.
		/// </summary>
		private bool isFpga5M570;
		public bool LocateLedsInCalibrationMode;

		/// <summary>
		/// Flash durations in microseconds are multiplied by this factor and truncated before being
		/// sent to a 5M570 FPGA. For example, 40 µs becomes 50.
		/// </summary>
		private const double FpgaFlashTimingFactor = 1.25;

		/// <summary>
		/// Structure to compile information for illuminating a device. This structure only serves for internal use.
		/// </summary>
		protected struct IlluminationDeviceInfo
		{
			public bool DeviceEnabled;
			public int FlashDelayInMicrons;
			public double FlashDurationInMicrons;
			public int ExposureTimeOffsetInMicrons;
		}

		#endregion

		#region Trigger offset code

		/// <summary>
		/// Kept in millimetres after wrapping into the image distance by SetTriggerOffset_mm.
		/// ChangeTriggerOffset_mm adds to this stored value.
		/// </summary>
		double triggerOffset_mm; // 0 <= aTriggerOffset < aDistanceBetweenImages
		/// <summary>
		/// Value last written to the controller. It has already been halved in half-resolution
		/// mode, reduced by 2 and clamped to at least 1.
		/// </summary>
		ushort currentDistanceBetweenImages_EncoderPulses;
		/// <summary>
		/// Full resolution uses encoder pulses as given; otherwise they are halved. Several send
		/// methods overwrite this field, so it reflects the latest call.
		/// </summary>
		bool isHardwareFullResolutionMode;
		/// <summary>
		/// Encoded like the distance field: halved in half resolution, minus 2, at least 1.
		/// </summary>
		ushort currentTriggerOffset_EncoderPulses;

		#endregion

		#region Special mode code
		/// <summary>
		/// Last special-modes word sent to the FPGA and passed to NotifyUpdateSpecialModes
		/// subscribers.
		/// </summary>
		ushort currentSpecialModes;

		/// <summary>
		/// When true, trigger offsets computed from millimetres are dropped and only
		/// SendTriggerOffsetFromDebug can change the offset.
		/// </summary>
		public bool DisableSendTriggerOffsetFromSystem;

		#endregion

		#region Debug Code

		protected bool ForceUseRealTraversingCameraDuringSimulation;

		#region Skip Stripe Code
		/// <summary>
		/// Per-camera top line passed to doEventCameraFrame. On resume and after an emergency,
		/// every entry is aligned to camera 0's value.
		/// </summary>
		int[] topLines;
		/// <summary>
		/// Sum of pending skips. The stripe thread reads it to divert frames into the skip branch.
		/// </summary>
		protected int TotalSkipStripes = 0;
		/// <summary>
		/// Pending stripes to skip per camera, set by SetSkipStripes. In simulation they are pushed
		/// into the simulator as missing triggers.
		/// </summary>
		protected int[] SkipStripes;
		protected int SimulationSkipStripes = 0;
		#endregion
		protected int mEmergencyGenerateDefects = 0;

		#endregion

        protected int lastTraversingCameraImageIndex;

        protected DateTime? takeTraversingCameraSyncLedsImageStartTime;

        public Native.ExclusiveNativeSnapshootBuffer stripedBitmapRingBufferSnapshot;

        #region Delegates

        public delegate void ShowMessageEventHandler(string message);
        public event ShowMessageEventHandler ShowMessageEvent;

        public delegate void DelegateMachineZeroSpeed();
        public event DelegateMachineZeroSpeed NotifyMachineZeroSpeed;

        public delegate void NewTraversingCameraImageEventHandler(int newTraversingCameraImageIndex, int registrationY);
		#endregion

		#region Camera members
		private nqEye[] m_uEyes;
		#endregion

		#region Thread State code

		public enum State
		{
			NotYetStarted = 0,
			Paused = 1,
			Running = 2,
			Stopped = 3,
			Pulse = 4,
			Exception = 5,
		}

		/// <summary>
		/// Volatile because the capture thread writes the current state and callers write the
		/// desired state. Each side spins on the other's field and must see fresh values.
		/// </summary>
		private volatile State CurrentStripeCameraState, desiredStripeCameraState;
		private volatile State CurrentTraversingCameraState, desiredTraversingCameraState;

		#endregion

		#region Thread Code

		private nqThread stripeCameraThread;
		private nqThread traversingCameraThread;
		/// <summary>
		/// Set in the traversing thread's finally block. ExitAllCameras waits on it before closing
		/// the traversing camera once the thread has ever run.
		/// </summary>
		protected System.Threading.AutoResetEvent TraversingCameraMayBeClosed = new System.Threading.AutoResetEvent(false);
		/// <summary>
		/// Signalled to request a software trigger when the real traversing camera is used during
		/// simulation.
		/// </summary>
		protected System.Threading.AutoResetEvent TraversingCameraForceTrigger = new System.Threading.AutoResetEvent(false);
		#endregion

		#region Constructor/Destructor

		protected uEyeThreadClass()
		{
		}

		/// <summary>
		/// Both states start as NotYetStarted, which the state-change methods treat as "no thread
		/// to talk to" and ignore.
		/// </summary>
		protected uEyeThreadClass(int aNumberOfStripeCamerasExpected, bool aTraversingCameraExpected, bool aUseSimulation, bool aEnableMissingTriggerDetection, IStepperMotorConfiguration stepperMotorSettings)
		{
			CurrentStripeCameraState = State.NotYetStarted;
			CurrentTraversingCameraState = State.NotYetStarted;
			NumberOfStripeCamerasExpected = aNumberOfStripeCamerasExpected;
			TraversingCameraExpected = aTraversingCameraExpected;
			EnableMissingTriggerDetection = aEnableMissingTriggerDetection;
			UseSimulation = aUseSimulation;
			this.stepperMotorSettings = stepperMotorSettings;
		}

		~uEyeThreadClass()
		{
		}

		#endregion

		#region Init Code
		/// <summary>
		/// Stores the illumination and camera settings first, because InitAllCameras configures
		/// flash timings from them. It then marks the cameras initialised only if no exception
		/// escaped. aStripeHeightPerCamera is a value parameter here, so any height derived during
		/// initialisation stays inside this call.
		/// </summary>
		public void InitCameras(Dictionary<byte, nqEye.SerialPortType> aPortType,
			int aReconnectTimeout_ms,
			ICameraSettings cameraSettings, IIlluminationSettings illuminationSettingsDS, IIlluminationSettings illuminationSettingsEV, bool isFpga5M570,
			int aEncoderOffset,
			int aEncoderStripeHeightCorrected_pulses,
			uint aStripeCameraShutterMode,
			nqEye.nqEyeColorConverter aStripeCameraCcMode,
			nqEye.nqEyeColorConverter aTraversingCameraCcMode,
			uint aMaxPixelClock,
			int aNoOfStripeBuffers,
			bool aStripeCameraLeftRightMirror,
			bool aStripeCameraUpDownMirror,
			bool aSoftwareTriggerForStripeCamerasEnabled,
			int aNumberOfStripeCamerasExpected,
			int aNumberOfCamerasExpected,
			out int aStripeWidthPerCamera,
			int aStripeHeightPerCamera,
			int aGlobalStripeOffset,
			int[] aStripeOffsets,
			int aHiddenCameraAoiExtensionBottom,
			int aStripeMaxMemoryHeightPerCamera,
			out uint aCameraPixelClock,
			bool aUseSimulation,
			bool aForceUseRealTraversingCameraDuringSimulation,
			bool aTraversingCameraExpected,
			bool aGD_StartParams_TcGuiSimulation,
			string aExpectedCameraSerialNumberOfTraversingCamera,
			ref string aCameraSerialNumberOfTraversingCamera,
			string[] aCameraSerialNumberOfCameraIDMinus1,
			int[] aCameraMasterGains,
			bool[] aCameraGainBoosts,
			out int aCameraSensorHeightOfStripeCameras,
			int aNumberOfCameraDriverImageBuffersForTraversingCamera,
			out int aTraversingCameraImageWidth,
			out int aTraversingCameraImageHeight,
			int aStripeWidthTotal,
			int aMaxCameraRepeatHeight_lines,
			int aNumberOfTubeScanImageBuffersForTraversingCamera,
			int aStripeCameraColorSaturationU,
			int aStripeCameraColorSaturationV,
			bool aSoftwareTriggerForTraversingCameraEnabled,
			bool aTraversingCameraLeftRightMirror,
			bool aTraversingCameraUpDownMirror,
			int aTraversingCameraColorSaturationU,
			int aTraversingCameraColorSaturationV,
			int aTraversingCameraMasterGainFactor,
            nqIStepperMotorParameters aStepperMotorParameters,
			int aStripeCameraHShift,
			int aStripeCameraVShift,
			int aInputSimulationDelayMS_forSimulation,
			int aCameraStripeHeight_lines_forSimulation,
			int aStripeWidthPerCamera_forSimulation,
			string aInputSimulationStreamFileNamePattern
			)
		{
			this.isFpga5M570 = isFpga5M570;
			this.cameraSettings = cameraSettings;
			this.illuminationSettingsDS = illuminationSettingsDS;
			this.illuminationSettingsEV = illuminationSettingsEV;

			InitAllCameras(aPortType,
				aReconnectTimeout_ms,
				aEncoderOffset,
				aEncoderStripeHeightCorrected_pulses,
				aStripeCameraShutterMode,
				aStripeCameraCcMode,
				aTraversingCameraCcMode,
				aMaxPixelClock,
				aNoOfStripeBuffers,
				aStripeCameraLeftRightMirror,
				aStripeCameraUpDownMirror,
				aSoftwareTriggerForStripeCamerasEnabled,
				aNumberOfStripeCamerasExpected,
				aNumberOfCamerasExpected,
				out aStripeWidthPerCamera,
				ref aStripeHeightPerCamera,
				aGlobalStripeOffset,
				aStripeOffsets,
				aHiddenCameraAoiExtensionBottom,
				aStripeMaxMemoryHeightPerCamera,
				out aCameraPixelClock,
				aUseSimulation,
				aForceUseRealTraversingCameraDuringSimulation,
				aTraversingCameraExpected,
				aGD_StartParams_TcGuiSimulation,
				aExpectedCameraSerialNumberOfTraversingCamera,
				ref aCameraSerialNumberOfTraversingCamera,
				aCameraSerialNumberOfCameraIDMinus1,
				aCameraMasterGains,
				aCameraGainBoosts,
				out aCameraSensorHeightOfStripeCameras,
				aNumberOfCameraDriverImageBuffersForTraversingCamera,
				out aTraversingCameraImageWidth,
				out aTraversingCameraImageHeight,
				aStripeWidthTotal,
				aMaxCameraRepeatHeight_lines,
				aNumberOfTubeScanImageBuffersForTraversingCamera,
				aStripeCameraColorSaturationU,
				aStripeCameraColorSaturationV,
				aSoftwareTriggerForTraversingCameraEnabled,
				aTraversingCameraLeftRightMirror,
				aTraversingCameraUpDownMirror,
				aTraversingCameraColorSaturationU,
				aTraversingCameraColorSaturationV,
				aTraversingCameraMasterGainFactor,
				aStepperMotorParameters,
				aStripeCameraHShift,
				aStripeCameraVShift,
				aInputSimulationDelayMS_forSimulation,
				aCameraStripeHeight_lines_forSimulation,
				aStripeWidthPerCamera_forSimulation,
				aInputSimulationStreamFileNamePattern
			);
			// Cleared again by ExitAllCameras, so it stays true only between a successful init and
			// the next shutdown.
			cameraInitializedOK = true;

			doEventUpdateInfos();
		}

		/// <summary>
		/// Call only after InitCameras. A second call while a stripe thread exists throws. The
		/// traversing thread is only created when one is expected and the factory reports no other
		/// running traversing thread.
		/// </summary>
		public void StartCameraThread()
		{
			if (stripeCameraThread == null)
			{
				stripeCameraThread = nqStripeCameraThreadFactory.Instance.CreateThread(StripeCameraThreadFunction);
				TubeLog.nqLog.LogInfo("New stripe camera thread with sequency ID {0} is created.", stripeCameraThread.uniqueSequencyID);
                stripeCameraThread.Start();
			}
			else
			{
				throw new InvalidOperationException("An attempt to start second instance of camera thread is detected!");
			}
			if (traversingCameraThread == null)
			{
				// Without an expected traversing camera no traversing thread is created, and
				// ExitAllCameras then skips the wait on TraversingCameraMayBeClosed.
				if (TraversingCameraExpected)
				{
					if (nqTraverseCameraThreadFactory.Instance.RunningThreadsCount > 0)
					{
						Exception exception = new Exception("nqTraverseCameraThreadFactory.Instance.RunningThreadsCount > 0 !");
						throw exception;
					}
					traversingCameraThread = nqTraverseCameraThreadFactory.Instance.CreateThread(TraversingCameraThreadMain);
					TubeLog.nqLog.LogInfo("New traversing camera thread with sequency ID {0} is created.", traversingCameraThread.uniqueSequencyID);
					traversingCameraThread.Start();
				}
			}
		}

		/// <summary>
		/// Stops the traversing thread first, then the stripe thread, and finally releases every
		/// camera. Each thread is first asked cooperatively to reach Stopped. TerminateThread then
		/// gets up to MaxTerminateTime_ms and returns true when it had to abort. The out flags
		/// report which threads existed, not whether they ended cleanly.
		/// </summary>
		public void StopCameraThread(out bool isTraversingCameraStopped, out bool isStripeCameraStopped, bool aResetAllActiveSingnals)
		{
			const int MaxTerminateTime_ms = 5000;

			isTraversingCameraStopped = isStripeCameraStopped = false;

			if (traversingCameraThread != null)
			{
				int threadID = traversingCameraThread.uniqueSequencyID;

				// If the watchdog says the thread already died, the cooperative state change is
				// skipped. Its state would never reach Stopped and the wait would spin forever.
				if (tsThreadWatchDog.IsTraverseCameraThreadRunning)
				{
					TubeLog.nqLog.LogInfo("Try to change traversing camera state for thread with sequency ID {0} to Stopped.", threadID);
					ChangeTraversingCameraStateSync(State.Stopped);
					TubeLog.nqLog.LogInfo("Traversing camera state for thread with sequency ID {0} is changed to Stopped.", threadID);
					if (nqBaseThread.TerminateThread(ref traversingCameraThread, MaxTerminateTime_ms))
					{
						TubeLog.nqLog.LogError("Traversing camera thread with sequency ID {0} is aborted after {1} milliseconds.", threadID, MaxTerminateTime_ms);
					}
					else
					{
						TubeLog.nqLog.LogInfo("Traversing camera thread with sequency ID {0} is terminated normally.", threadID);
					}
				}
				else
				{
					TubeLog.nqLog.LogWarning("Traversing camera thread with sequency ID {0} is already unexpected terminated.", threadID);
				}

				isTraversingCameraStopped = true;
			}

			if (stripeCameraThread != null) // Stop the camera grabbing
			{
				// Optionally drops the inspection-active, defect, final-stop and slow-down outputs
				// and writes them out with RefreshIO before the cameras go down.
				if (aResetAllActiveSingnals && this.MasterCamera != null)
				{
					this.MasterCamera.I2C.ResetInspectionActiveIO(false);
					this.MasterCamera.I2C.ResetDefectIO(false);
					this.MasterCamera.I2C.ResetFinalStopIO(false);
					this.MasterCamera.I2C.ResetSlowDownIO(false);
					this.MasterCamera.I2C.RefreshIO(false);
				}

				int threadID = stripeCameraThread.uniqueSequencyID;

				if (tsThreadWatchDog.IsStripeCameraThreadRunning)
				{
					TubeLog.nqLog.LogInfo("Try to change stripe camera state for thread with sequency ID {0} to Stopped.", threadID);
					ChangeStripeCameraStateSync(State.Stopped);
					TubeLog.nqLog.LogInfo("Stripe camera state for thread with sequency ID {0} is changed to Stopped.", threadID);
					if (nqBaseThread.TerminateThread(ref stripeCameraThread, MaxTerminateTime_ms))
					{
						TubeLog.nqLog.LogError("Stripe camera thread with sequency ID {0} is aborted after {1} milliseconds.", threadID, MaxTerminateTime_ms);
					}
					else
					{
						TubeLog.nqLog.LogInfo("Stripe camera thread with sequency ID {0} is terminated normally.", threadID);
					}
				}
				else
				{
					TubeLog.nqLog.LogWarning("Stripe camera thread with sequency ID {0} is already unexpected terminated.", threadID);
				}

				isStripeCameraStopped = true;
			}

			// Runs even when neither thread existed, so cameras opened by InitCameras are always
			// closed here.
			ExitAllCameras();
		}

		/// <summary>
		/// Installs a simulated motor without an I2C camera. With checkIfAlreadySet, an existing
		/// motor, real or simulated, is left untouched.
		/// </summary>
		public void SetStepperMotorSimulation(bool checkIfAlreadySet, double GD_SystemSettings_TraversingCameraConfiguration_StepperMotor_TraverseResolution_mm, short GD_SystemSettings_TraversingCameraConfiguration_StepperMotor_MaxPositionX)
		{
			if (checkIfAlreadySet && TraversingCameraStepperMotor != null)
			{
				return;
			}

			TraversingCameraStepperMotor = new nqStepperMotorSimulator
			{
				CameraProvidingI2C = null,
				ResolutionInMM = GD_SystemSettings_TraversingCameraConfiguration_StepperMotor_TraverseResolution_mm,
				FullDistanceInSteps = GD_SystemSettings_TraversingCameraConfiguration_StepperMotor_MaxPositionX
			};
		}

		/// <summary>
		/// Discovers the cameras and assigns their roles, then configures them in a fixed order:
		/// stripe cameras, traversing camera with motor, physical stripe height and AOIs, FPGA
		/// illumination. A calibration follows when a real traversing setup is present. Caller
		/// arrays for serial numbers, gains, boosts and offsets are changed in place for cameras
		/// that had no known serial number.
		/// </summary>
		private void InitAllCameras(Dictionary<byte, nqEye.SerialPortType> aPortType,
			int aReconnectTimeout_ms,
			int aEncoderOffset,
			int aEncoderStripeHeightCorrected_pulses,
			uint aStripeCameraShutterMode,
			nqEye.nqEyeColorConverter aStripeCameraCcMode,
			nqEye.nqEyeColorConverter aTraversingCameraCcMode,
			uint aMaxPixelClock,
			int aNoOfStripeBuffers,
			bool aStripeCameraLeftRightMirror,
			bool aStripeCameraUpDownMirror,
			bool aSoftwareTriggerForStripeCamerasEnabled,
			int aNumberOfStripeCamerasExpected,
			int aTotalNumberOfCamerasExpected,
			out int aStripeWidthPerCamera,
			ref int aStripeHeightPerCamera,
			int aGlobalStripeOffset,
			int[] aStripeOffsets,
			int aHiddenCameraAoiExtensionBottom,
			int aStripeMaxMemoryHeightPerCamera,
			out uint aCameraPixelClock,
			bool aUseSimulation,
			bool aForceUseRealTraversingCameraDuringSimulation,
			bool aTraversingCameraExpected,
			bool aGD_StartParams_TcGuiSimulation,
			string aExpectedCameraSerialNumberOfTraversingCamera,
			ref string aCameraSerialNumberOfTraversingCamera,
			string[] aCameraSerialNumberOfCameraIDMinus1,
			int[] aCameraMasterGains,
			bool[] aCameraGainBoosts,
			out int aCameraSensorHeightOfStripeCameras,
			int aNumberOfCameraDriverImageBuffersForTraversingCamera,
			out int aTraversingCameraImageWidth,
			out int aTraversingCameraImageHeight,
			int aStripeWidthTotal,
			int aMaxCameraRepeatHeight_lines,
			int aNumberOfTubeScanImageBuffersForTraversingCamera,
			int aStripeCameraColorSaturationU,
			int aStripeCameraColorSaturationV,
			bool aSoftwareTriggerForTraversingCameraEnabled,
			bool aTraversingCameraLeftRightMirror,
			bool aTraversingCameraUpDownMirror,
			int aTraversingCameraColorSaturationU,
			int aTraversingCameraColorSaturationV,
			int aTraversingCameraCameraMasterGainFactor,
			nqIStepperMotorParameters aStepperMotorParameters,
			int aStripeCameraHShift,
			int aStripeCameraVShift,
			int aInputSimulationDelayMS_forSimulation,
			int aCameraStripeHeight_lines_forSimulation,
			int aStripeWidthPerCamera_forSimulation,
			string aInputSimulationStreamFileNamePattern)
		{
			ReconnectTimeout_ms = aReconnectTimeout_ms;
			// Real hardware is used only when simulation is off and no input stream pattern is
			// given. A file pattern alone switches to simulated cameras.
			bool useRealCameras = !aUseSimulation && string.IsNullOrWhiteSpace(aInputSimulationStreamFileNamePattern);
			ForceUseRealTraversingCameraDuringSimulation = aForceUseRealTraversingCameraDuringSimulation;

			// Close cameras which are still open
			if (m_uEyes != null)
			{
				foreach (nqEye openCamera in m_uEyes)
				{
					if (openCamera != null && openCamera.IsOpen())
					{
						TubeLog.nqLog.LogWarning("uEyeThread.CameraInit: A stripe camera is already open.");
						openCamera.ExitCamera();
					}
				}
			}
			if (TraversingCamera != null && TraversingCamera.IsOpen())
			{
				TubeLog.nqLog.LogWarning("uEyeThread.CameraInit: The Traversing camera is already open.");
				TraversingCamera.ExitCamera();
			}

			m_uEyes = new nqEye[aNumberOfStripeCamerasExpected];
			List<nqEye> unknownCameras = new List<nqEye>();
			// TubeScan camera IDs 1..N not yet claimed by a serial number. Unknown cameras fill
			// them in ascending order.
			List<int> unassignedCameraIDs = Enumerable.Range(1, m_uEyes.Length).ToList();

			int numberOfCameras;
			int[] deviceIDs;
			if (useRealCameras)
			{
				// First call with dwCount 0 only returns the count. The array is then sized to it
				// and the second call fills in the camera infos.
				uEye.UEYE_CAMERA_LIST cameraList = new uEye.UEYE_CAMERA_LIST();
				cameraList.dwCount = 0;
				uEye.GetCameraList(ref cameraList);
				cameraList.uci = new uEye.UEYE_CAMERA_INFO[cameraList.dwCount];
				uEye.GetCameraList(ref cameraList);
				numberOfCameras = (int)cameraList.dwCount;
				deviceIDs = cameraList.uci.Select(info => (int)info.dwDeviceID).ToArray();
			}
			else
			{
				numberOfCameras = aTotalNumberOfCamerasExpected;
				// Simulation numbers devices 1..total, so the last ID is the one treated as
				// traversing below.
				deviceIDs = Enumerable.Range(1, aTotalNumberOfCamerasExpected).ToArray();
			}

			for (int i = 0; i < numberOfCameras; i++)
			{
				int deviceID = deviceIDs[i];
				// Initial mode guess: the device whose ID equals the total camera count is taken
				// as traversing when one is expected. The serial-number matching below can
				// override it.
				nqEye.CameraModes cameraMode = (aTraversingCameraExpected && deviceID == aTotalNumberOfCamerasExpected)
					? nqEye.CameraModes.Traversing
					: nqEye.CameraModes.Stripe;

				nqEye camera;
				// Branch order matters. A forced real traversing camera in simulation is opened as
				// real device 1. The last device is simulated when the GUI simulation flag is set
				// without a traversing camera. Otherwise the global real/simulated choice applies.
				if (aUseSimulation && aForceUseRealTraversingCameraDuringSimulation && deviceID == aTotalNumberOfCamerasExpected)
				{
					TubeLog.nqLog.LogInfo("uEyeThread.CameraInit: Initializing real traversing camera in TubeScan simulation mode.");
					camera = nqEye.CreateRealCamera(cameraMode, 1, aStripeCameraHShift, aStripeCameraVShift, aHiddenCameraAoiExtensionBottom, aPortType, true);
				}
				else if (deviceID == aTotalNumberOfCamerasExpected && aUseSimulation && !aTraversingCameraExpected && aGD_StartParams_TcGuiSimulation)
				{
					camera = nqEye.CreateSimulatedCamera(cameraMode, deviceID, aStripeCameraHShift, aStripeCameraVShift, aHiddenCameraAoiExtensionBottom, aInputSimulationDelayMS_forSimulation, aNoOfStripeBuffers, aNumberOfCameraDriverImageBuffersForTraversingCamera, aCameraStripeHeight_lines_forSimulation, aStripeWidthPerCamera_forSimulation, aInputSimulationStreamFileNamePattern);
				}
				else if (useRealCameras)
				{
					camera = nqEye.CreateRealCamera(cameraMode, deviceID, aStripeCameraHShift, aStripeCameraVShift, aHiddenCameraAoiExtensionBottom, aPortType, true);
				}
				else
				{
					camera = nqEye.CreateSimulatedCamera(cameraMode, deviceID, aStripeCameraHShift, aStripeCameraVShift, aHiddenCameraAoiExtensionBottom, aInputSimulationDelayMS_forSimulation, aNoOfStripeBuffers, aNumberOfCameraDriverImageBuffersForTraversingCamera, aCameraStripeHeight_lines_forSimulation, aStripeWidthPerCamera_forSimulation, aInputSimulationStreamFileNamePattern);
				}

				string serialNumber = camera.GetSerialNumber();
				// An exact serial match makes the traversing role win over any stripe slot with
				// the same serial.
				if (aTraversingCameraExpected && serialNumber == aExpectedCameraSerialNumberOfTraversingCamera)
				{
					TubeLog.nqLog.LogInfo("uEyeThread.CameraInit: The current camera is the traversing camera.");
					camera.CameraMode = nqEye.CameraModes.Traversing;
					TraversingCamera = camera;
				}
				else
				{
					// The serial's index in the configured list is the stripe slot, so list
					// position 0 is camera ID 1.
					int cameraIndex = Array.IndexOf(aCameraSerialNumberOfCameraIDMinus1, serialNumber);
					if (cameraIndex != -1)
					{
						TubeLog.nqLog.LogInfo("uEyeThread.CameraInit: The current camera is the stripe camera with TubeScan's camera ID {0}.", cameraIndex + 1);
						camera.CameraMode = nqEye.CameraModes.Stripe;
						m_uEyes[cameraIndex] = camera;
						unassignedCameraIDs.Remove(cameraIndex + 1);
						// Camera ID 1 is the master. Only it may configure the GPIO pins for I2C
						// during init; the flag is revoked at the end of this method.
						if (cameraIndex == 0)
						{
							m_uEyes[cameraIndex].AllowConfigureGPIOforI2C = true;
						}
					}
					else
					{
						TubeLog.nqLog.LogInfo("uEyeThread.CameraInit: The current camera is an unknown camera.");
						unknownCameras.Add(camera);
					}
				}
			}

			// Assign the unknown cameras to the free stripe camera positions, the remaining one becomes the traversing camera
			while (unknownCameras.Count != 0)
			{
				nqEye camera = unknownCameras[0];
				string serialNumber = camera.GetSerialNumber();
				if (unassignedCameraIDs.Count > 0)
				{
					TubeLog.nqLog.LogInfo("uEyeThread.CameraInit: Making the current camera a stripe camera with TubeScan's camera ID {0}.", unassignedCameraIDs[0]);
					camera.CameraMode = nqEye.CameraModes.Stripe;
					int cameraIndex = unassignedCameraIDs[0] - 1;
					m_uEyes[cameraIndex] = camera;
					aCameraSerialNumberOfCameraIDMinus1[cameraIndex] = serialNumber;
					aCameraMasterGains[cameraIndex] = 0;
					aCameraGainBoosts[cameraIndex] = false;
					aStripeOffsets[cameraIndex] = 0;
					unassignedCameraIDs.RemoveAt(0);
				}
				else
				{
					TubeLog.nqLog.LogInfo("uEyeThread.CameraInit: Making the current camera the traversing camera.");
					camera.CameraMode = nqEye.CameraModes.Traversing;
					TraversingCamera = camera;
					aCameraSerialNumberOfTraversingCamera = serialNumber;
				}
				unknownCameras.RemoveAt(0);
			}

			// The master is slot 0. If no camera claimed ID 1, the stripe width and sensor height
			// are reported as 0.
			if (MasterCamera != null)
			{
				TubeLog.nqLog.LogInfo("uEyeThread.CameraInit: Getting the resolution of a single stripe camera.");
				MasterCamera.GetResolution(out aStripeWidthPerCamera, out aCameraSensorHeightOfStripeCameras);
				TubeLog.nqLog.LogInfo("uEyeThread.CameraInit: The resolution of a single stripe camera is {0} × {1}.", aStripeWidthPerCamera, aCameraSensorHeightOfStripeCameras);
			}
			else
			{
				aStripeWidthPerCamera = 0;
				aCameraSensorHeightOfStripeCameras = 0;
			}

			if (TraversingCamera != null)
			{
				TubeLog.nqLog.LogInfo("uEyeThread.CameraInit: Getting the resolution of the traversing camera.");
				TraversingCamera.GetResolution(out aTraversingCameraImageWidth, out aTraversingCameraImageHeight);
				TubeLog.nqLog.LogInfo("uEyeThread.CameraInit: The resolution of the traversing camera is {0} × {1}.", aTraversingCameraImageWidth, aTraversingCameraImageHeight);
			}
			else
			{
				aTraversingCameraImageHeight = 0;
				aTraversingCameraImageWidth = 0;
			}

			// Pixel clock and derived stripe size come back through out/ref parameters. The stripe
			// height updated here is the one used for the AOIs below.
			InitializeStripeCameras(aStripeCameraShutterMode, aStripeCameraCcMode, aMaxPixelClock, aNoOfStripeBuffers, aStripeCameraLeftRightMirror, aStripeCameraUpDownMirror, ref aStripeWidthPerCamera, ref aStripeHeightPerCamera, aGlobalStripeOffset, aStripeOffsets, aStripeMaxMemoryHeightPerCamera, out aCameraPixelClock, aCameraSensorHeightOfStripeCameras, aStripeCameraLeftRightMirror, aStripeCameraUpDownMirror, aSoftwareTriggerForStripeCamerasEnabled, aStripeCameraColorSaturationU, aStripeCameraColorSaturationV, aCameraMasterGains, aCameraGainBoosts);
			InitializeTraversingCamera(aTraversingCameraCcMode, aNumberOfCameraDriverImageBuffersForTraversingCamera, aTraversingCameraImageWidth, aTraversingCameraImageHeight, aSoftwareTriggerForTraversingCameraEnabled, aTraversingCameraLeftRightMirror, aTraversingCameraUpDownMirror, aTraversingCameraColorSaturationU, aTraversingCameraColorSaturationV, aTraversingCameraCameraMasterGainFactor, aStepperMotorParameters);
			// Runs after both cameras are initialised because it writes the physical stripe height
			// through the master's I2C and resets every stripe AOI.
			SetPhysicalStripeHeight(aEncoderOffset, aEncoderStripeHeightCorrected_pulses, aStripeCameraLeftRightMirror, aStripeCameraUpDownMirror, aCameraSensorHeightOfStripeCameras, aStripeWidthPerCamera, aStripeHeightPerCamera, aGlobalStripeOffset, aStripeOffsets);
			InitializeIlluminationOnFpga(illuminationSettingsDS, illuminationSettingsEV, isHardwareFullResolutionMode);

			// A non-zero return code is only logged, so a camera without this feature does not
			// stop initialisation.
			foreach (nqEye camera in m_uEyes)
			{
				int returnCode = camera.SetE2VSensorStartOverflowCompensation(true);
				if (returnCode != 0)
				{
					TubeLog.nqLog.LogWarning("Camera with handle number 0x{0:X} can activate sensor overflow compensation. Return code is {1}.", camera.Handle, returnCode);
				}
			}

			// Calibration runs only with a real traversing setup and a motor. The message box is
			// shown without blocking, and up to three tries are allowed. The callback closes the
			// box once the try counter is at most 1.
			if (aTraversingCameraExpected && !aGD_StartParams_TcGuiSimulation && TraversingCamera != null && TraversingCameraStepperMotor != null)
			{
				CalibrationMessageForm = nqTopMostMessageBox.ShowAsync(UserMessages.TRAVERSE_CALIBRATION_IN_PROGRESS, UserMessages.TRAVERSE_CALIBRATION_TITLE);
				StallDetectionResult calibrationResult = TraversingCameraStepperMotor.WaitForCalibrate(3, new ActualisationToken(ActualiseStepperMotorTargetPosition));
				CloseCalibrationMessageForm();
				if (!calibrationResult.IsOk)
				{
					MessageBox.Show(string.Format(UserMessages.STALL_DETECTION_ERROR, calibrationResult.stallMaxPositionFound, calibrationResult.stallMinPositionFound), "Error on Calibrate", MessageBoxButtons.OK);
				}
			}

			if (MasterCamera != null)
			{
				MasterCamera.AllowConfigureGPIOforI2C = false;
			}

			doEventUpdateInfos();
		}

		/// <summary>
		/// A 5M240 controller gets one legacy I/O byte built from the DS settings, so the device
		/// argument is ignored. A 5M570 gets each of the four devices for DS and then again for
		/// EagleView, eight updates in all.
		/// </summary>
		public void InitializeIlluminationOnFpga(IIlluminationSettings illuminationSettingsDS, IIlluminationSettings illuminationSettingsEV, bool isHardwareFullResolutionMode)
		{
			AssignIlluminationSettings(illuminationSettingsDS, illuminationSettingsEV, isHardwareFullResolutionMode);

			if (!isFpga5M570)
			{
				UpdateIllumination(false, IlluminationDevice.FrontLight, false);
				return;
			}

			UpdateIllumination(true, IlluminationDevice.FrontLight, false);
			UpdateIllumination(true, IlluminationDevice.UVLight, false);
			UpdateIllumination(true, IlluminationDevice.BackLight1, false);
			UpdateIllumination(true, IlluminationDevice.BackLight2, false);
			UpdateIllumination(true, IlluminationDevice.FrontLight, true);
			UpdateIllumination(true, IlluminationDevice.UVLight, true);
			UpdateIllumination(true, IlluminationDevice.BackLight1, true);
			UpdateIllumination(true, IlluminationDevice.BackLight2, true);
		}

		private void AssignIlluminationSettings(IIlluminationSettings illuminationSettingsDS, IIlluminationSettings illuminationSettingsEV, bool isHardwareFullResolutionMode)
		{
			this.illuminationSettingsEV = illuminationSettingsEV;
			this.illuminationSettingsDS = illuminationSettingsDS;
			this.isHardwareFullResolutionMode = isHardwareFullResolutionMode;
		}

		/// <summary>
		/// Progress callback from WaitForCalibrate. Position and drive state are ignored; only the
		/// try counter decides when the message box closes.
		/// </summary>
		private void ActualiseStepperMotorTargetPosition(double aPositionInMm, bool finishedDrive, int currentTryCounter)
		{
			if (currentTryCounter <= 1)
			{
				CloseCalibrationMessageForm();
			}
		}

		/// <summary>
		/// The form can be closed from the calibration thread, so the call is marshalled to the
		/// form's UI thread and re-enters there. Clearing the field afterwards makes repeated calls
		/// harmless.
		/// </summary>
		private void CloseCalibrationMessageForm()
		{
			if (CalibrationMessageForm != null)
			{
				if (CalibrationMessageForm.InvokeRequired)
				{
					CalibrationMessageForm.Invoke(new Action(CloseCalibrationMessageForm));
					return;
				}
				CalibrationMessageForm.Close();
				CalibrationMessageForm = null;
			}
		}

		/// <summary>
		/// Configures every stripe slot, so every slot must hold a camera by now. The pixel clock
		/// returned is the one loaded for the last camera. A zero width or height takes the sensor
		/// resolution; the height and the memory height are only taken from the sensor when both
		/// are zero.
		/// </summary>
		private void InitializeStripeCameras(uint aShutterMode, nqEye.nqEyeColorConverter ccMode, uint aMaxPixelClock, int aNumberOfStripeBuffers, bool aStripeCameraLeftRightMirror, bool aStripeCameraUpDownMirror, ref int aStripeWidthPerCamera, ref int aStripeHeightPerCamera, int aGlobalStripeOffset, int[] aStripeOffsets, int aStripeMaxMemoryHeightPerCamera, out uint aCameraPixelClock, int aCameraSensorHeightOfStripeCameras, bool aLeftRightMirror, bool aUpDownMirror, bool aSoftwareTriggerForStripeCamerasEnabled, int aColorSaturationU, int aColorSaturationV, int[] aCameraMasterGains, bool[] aCameraGainBoosts)
		{
			aCameraPixelClock = 0;
			for (int i = 0; i < m_uEyes.Length; i++)
			{
				nqEye camera = m_uEyes[i];
				camera.LoadIniFile(aMaxPixelClock, out aCameraPixelClock, false);
				if (aStripeWidthPerCamera == 0 || aStripeHeightPerCamera == 0)
				{
					nqEye.Resolution resolution = camera.GetResolution();
					aStripeWidthPerCamera = resolution.X;
					if (aStripeHeightPerCamera == 0 && aStripeMaxMemoryHeightPerCamera == 0)
					{
						aStripeHeightPerCamera = resolution.Y;
						// aStripeMaxMemoryHeightPerCamera is a value parameter, so this default
						// holds for the remaining cameras of this call only.
						aStripeMaxMemoryHeightPerCamera = aStripeHeightPerCamera;
					}
				}
				// Each camera's AOI is shifted by the global offset plus its own offset. A
				// non-zero return code throws CameraOperationException with the call name.
				CheckUEyeReturnCode(camera.set_stripeAOI(aStripeCameraLeftRightMirror, aStripeCameraUpDownMirror, aCameraSensorHeightOfStripeCameras, aStripeWidthPerCamera, aStripeHeightPerCamera, aGlobalStripeOffset + aStripeOffsets[i]), "set_stripeAOI");
				camera.InitializeImageMemory(aNumberOfStripeBuffers, aStripeWidthPerCamera, aStripeMaxMemoryHeightPerCamera);
				numberOfDriverImageBuggersPerStripeCamera = aNumberOfStripeBuffers;
				CheckUEyeReturnCode(camera.InitImageQueue(0), "InitImageQueue");
				CheckUEyeReturnCode(camera.SetColorMode(0), "SetColorMode");
				doEventUpdateInfos();
				// 0x1008: software trigger; 0x1001: hi to lo edge trigger
				CheckUEyeReturnCode(camera.SetExternalTrigger(aSoftwareTriggerForStripeCamerasEnabled ? 0x1008 : 0x1001), "SetExternalTrigger");
				SetCameraIllumination(camera, false);
				// Keeps WaitForNextImage in the capture loops in charge of timeouts rather than
				// the driver's trigger wait.
				CheckUEyeReturnCode(camera.SetTriggerTimeout(429496729), "SetTriggerTimeout");
				CheckUEyeReturnCode(camera.set_LeftRightMirror(aLeftRightMirror), "set_LeftRightMirror");
				CheckUEyeReturnCode(camera.set_UpDownMirror(aUpDownMirror), "set_UpDownMirror");
				CheckUEyeReturnCode(camera.SetSaturation(aColorSaturationU, aColorSaturationV), "SetSaturation");
				CheckUEyeReturnCode(camera.SetHardwareGain(aCameraMasterGains[i], -1, -1, -1), "SetHardwareGain");
				CheckUEyeReturnCode(camera.SetGainBoost(aCameraGainBoosts[i]), "SetGainBoost");
				camera.SetShutterMode(aShutterMode);
				CheckUEyeReturnCode(camera.SetCurrentColorConverter(ccMode), "SetCurrentColorConverter");
				doEventUpdateInfos();
			}
		}

		/// <summary>
		/// Does nothing without a traversing camera. Otherwise it configures the camera and
		/// replaces any existing motor with a real one on the camera's I2C. A failed motor
		/// Initialize is logged and shown but does not stop the stall and movement settings below.
		/// </summary>
		private void InitializeTraversingCamera(nqEye.nqEyeColorConverter ccMode, int GD_Settings_NumberOfCameraDriverImageBuffersForTraversingCamera, int GD_TCProduction_TraversingCameraImageWidth, int GD_TCProduction_TraversingCameraImageHeight, bool GD_TCProduction_SoftwareTriggerForTraversingCameraEnabled, bool GD_Settings_TraversingCameraLeftRightMirror, bool GD_Settings_TraversingCameraUpDownMirror, int GD_SystemSettings_TraversingCameraConfiguration_CameraImage_ColorSaturationU, int GD_SystemSettings_TraversingCameraConfiguration_CameraImage_ColorSaturationV, int GD_Settings_TraversingCameraCameraMasterGainFactor, nqIStepperMotorParameters aStepperMotorParameters)
		{
			if (TraversingCamera == null)
			{
				return;
			}

			uint pixelClock;
			// uint.MaxValue as the pixel clock limit leaves the traversing camera's clock
			// unlimited by the stripe camera setting.
			TraversingCamera.LoadIniFile(uint.MaxValue, out pixelClock, true);
			TraversingCamera.InitializeImageMemory(GD_Settings_NumberOfCameraDriverImageBuffersForTraversingCamera, GD_TCProduction_TraversingCameraImageWidth, GD_TCProduction_TraversingCameraImageHeight);
			numberOfDriverImageBuggersForTraversingCamera = GD_Settings_NumberOfCameraDriverImageBuffersForTraversingCamera;
			// 0x1008: software trigger; 0x1001: hi to lo edge trigger
			CheckUEyeReturnCode(TraversingCamera.SetExternalTrigger(GD_TCProduction_SoftwareTriggerForTraversingCameraEnabled ? 0x1008 : 0x1001));
			SetCameraIllumination(TraversingCamera, true);
			CheckUEyeReturnCode(TraversingCamera.SetTriggerTimeout(429496729));
			CheckUEyeReturnCode(TraversingCamera.set_LeftRightMirror(GD_Settings_TraversingCameraLeftRightMirror));
			CheckUEyeReturnCode(TraversingCamera.set_UpDownMirror(GD_Settings_TraversingCameraUpDownMirror));
			CheckUEyeReturnCode(TraversingCamera.SetSaturation(GD_SystemSettings_TraversingCameraConfiguration_CameraImage_ColorSaturationU, GD_SystemSettings_TraversingCameraConfiguration_CameraImage_ColorSaturationV));
			CheckUEyeReturnCode(TraversingCamera.SetHardwareGain(GD_Settings_TraversingCameraCameraMasterGainFactor, -1, -1, -1));
			CheckUEyeReturnCode(TraversingCamera.SetCurrentColorConverter(ccMode));

			TraversingCameraStepperMotor = new nqStepperMotor(stepperMotorSettings)
			{
				CameraProvidingI2C = TraversingCamera,
				ResolutionInMM = aStepperMotorParameters.TraverseResolution_mm,
				FullDistanceInSteps = aStepperMotorParameters.MaxPositionX
			};

			try
			{
				TraversingCameraStepperMotor.Initialize();
			}
			catch (Exception ex)
			{
				TubeLog.nqLog.LogError("uEyeThreadClass.CameraInit: Initializing the traversing camera stepper motor failed.");
				TubeLog.nqLog.LogException(ex);
				TubeLog.nqShowMessage.Show("Initializing the traversing camera stepper motor failed. Please ensure the right camera is selected as the traversing camera in the settings window, tab \"Traversing Camera\".");
			}

			var stall = aStepperMotorParameters.StallParameters;
			// Two 4-bit fields share each register byte, high nibble first. For example, Irun 5
			// and Ihold 2 give 0x52. Values above 15 spill into the other field's bits or are cut
			// off by the byte cast.
			byte stallCurrentsForward = (byte)(stall.Irun_Forward << 4 | stall.Ihold_Forward);
			byte stallVelocitiesForward = (byte)(stall.Vmax_Forward << 4 | stall.Vmin_Forward);
			byte stallAccelerationForward = (byte)stall.Acc_Forward;
			byte stallThresholdsForward = (byte)(stall.AbsThr_Forward << 4 | stall.DelThr_Forward);
			// The shape byte puts the stall-enable flag at bit 5 and the acceleration shape at bit
			// 4 over fixed constant low bits.
			byte stallShapeForward = (byte)(stall.FS2StallEN_Forward << 5 | stall.AccShape_Forward << 4 | 0x0C);
			TraversingCameraStepperMotor.SetStallDetectionParams(false, stallCurrentsForward, stallVelocitiesForward, stallAccelerationForward, stallThresholdsForward, stallShapeForward);

			byte stallCurrentsReverse = (byte)(stall.Irun_Reverse << 4 | stall.Ihold_Reverse);
			byte stallVelocitiesReverse = (byte)(stall.Vmax_Reverse << 4 | stall.Vmin_Reverse);
			// The reverse variants OR bit 4 into the acceleration byte, which the forward variants
			// leave clear.
			byte stallAccelerationReverse = (byte)(0x10 | stall.Acc_Reverse);
			byte stallThresholdsReverse = (byte)(stall.AbsThr_Reverse << 4 | stall.DelThr_Reverse);
			byte stallShapeReverse = (byte)(stall.FS2StallEN_Reverse << 5 | stall.AccShape_Reverse << 4 | 0x0C);
			TraversingCameraStepperMotor.SetStallDetectionParams(true, stallCurrentsReverse, stallVelocitiesReverse, stallAccelerationReverse, stallThresholdsReverse, stallShapeReverse);

			var motor = aStepperMotorParameters.MotorParameters;
			byte motorCurrentsForward = (byte)(motor.Irun_Forward << 4 | motor.Ihold_Forward);
			byte motorVelocitiesForward = (byte)(motor.Vmax_Forward << 4 | motor.Vmin_Forward);
			byte motorAccelerationForward = (byte)motor.Acc_Forward;
			// Movement shape bytes carry only the acceleration shape at bit 4 over a fixed
			// constant.
			byte motorShapeForward = (byte)(motor.AccShape_Forward << 4 | 0xAE);
			TraversingCameraStepperMotor.SetMotorMovementParams(false, motorCurrentsForward, motorVelocitiesForward, motorShapeForward, motorAccelerationForward);

			byte motorCurrentsReverse = (byte)(motor.Irun_Reverse << 4 | motor.Ihold_Reverse);
			byte motorVelocitiesReverse = (byte)(motor.Vmax_Reverse << 4 | motor.Vmin_Reverse);
			byte motorAccelerationReverse = (byte)(0x10 | motor.Acc_Reverse);
			byte motorShapeReverse = (byte)(motor.AccShape_Reverse << 4 | 0xAE);
			TraversingCameraStepperMotor.SetMotorMovementParams(true, motorCurrentsReverse, motorVelocitiesReverse, motorShapeReverse, motorAccelerationReverse);
		}

		/// <summary>
		/// Clears the initialised flag first so readers see the cameras as gone before teardown
		/// starts. Stripe cameras are released in the order stop, queue, sequence, memory, exit.
		/// The motor is uninitialised before the traversing camera whose I2C it uses.
		/// </summary>
		private void ExitAllCameras()
		{
			cameraInitializedOK = false;
			doEventUpdateInfos();

			if (m_uEyes != null)
			{
				foreach (nqEye cam in m_uEyes)
				{
					if (cam != null)
					{
						cam.StopLiveVideo(0x4001);
						cam.ExitImageQueue();
						cam.ClearSequence();
						cam.FreeImageMem();
						cam.ExitCamera();
					}
				}
			}

			if (TraversingCameraStepperMotor != null)
			{
				TraversingCameraStepperMotor.Uninitialize();
			}

			if (TraversingCamera != null)
			{
				// The traversing thread signals this event as it ends, so image memory is not
				// freed under a running capture. When no thread ever started, the state stays
				// NotYetStarted and no wait happens.
				if (CurrentTraversingCameraState != State.NotYetStarted)
				{
					TraversingCameraMayBeClosed.WaitOne();
				}
				TraversingCamera.StopLiveVideo(0x4001);
				TraversingCamera.ExitImageQueue();
				TraversingCamera.ClearSequence();
				TraversingCamera.FreeImageMem();
				TraversingCamera.ExitCamera();
			}
		}

		#endregion

		#region Color Code

		/// <summary>
		/// Reads the master's converter on the assumption that all stripe cameras share it. Without
		/// a master, IS_UNKNOWN is returned.
		/// </summary>
		public nqEye.nqEyeColorConverter GetCurrentColorConverterForStripeCamera()
		{
			if (this.MasterCamera != null)
			{
				return this.MasterCamera.GetCurrentColorConverter();
			}
			return nqEye.nqEyeColorConverter.IS_UNKNOWN;
		}

		public nqEye.nqEyeColorConverter GetCurrentColorConverterForTraversingCamera()
		{
			if (this.TraversingCamera != null)
			{
				return this.TraversingCamera.GetCurrentColorConverter();
			}
			return nqEye.nqEyeColorConverter.IS_UNKNOWN;
		}

		/// <summary>
		/// Applies to every stripe slot without a null check, so it requires initialised cameras.
		/// </summary>
		public void SetCurrentColorConverterForStripeCameras(nqEye.nqEyeColorConverter ccMode)
		{
			foreach (nqEye cam in m_uEyes)
			{
                CheckUEyeReturnCode(cam.SetCurrentColorConverter(ccMode));
            }
		}

		public void SetShutterModeForStripeCameras(uint shutterMode)
		{
			foreach (nqEye cam in m_uEyes)
			{
				CheckUEyeReturnCode(cam.SetShutterMode(shutterMode));
            }
		}
		/// <summary>
		/// Without a traversing camera the method returns the fixed code 133 instead of calling the
		/// driver.
		/// </summary>
		public int SetCurrentColorConverterForTraversingCamera(nqEye.nqEyeColorConverter mode)
		{
			if (this.TraversingCamera != null)
			{
				return this.TraversingCamera.SetCurrentColorConverter(mode);
			}
			return 133;
		}

		public int SetCurrentEdgeEnhancementForTraversingCamera(uint sharpenValue)
		{
			if (this.TraversingCamera != null)
			{
				return this.TraversingCamera.SetEdgeEnhancementValue(sharpenValue);
			}
			return 133;
		}

		#endregion // Color Code

		#region Error Handling Code

		/// <summary>
		/// Used only after a device-not-ready capture status. Zero or less disables the reconnect
		/// wait.
		/// </summary>
		public int ReconnectTimeout_ms { get; set; }

		#endregion

		#region volatiles

		/// <summary>
		/// Read when the special-modes word is built: while true, the locate bit is set and the
		/// calibrate bit is suppressed.
		/// </summary>
		public volatile bool LocateLedsLive = true;

		#endregion

		#region LEDs code

		/// <summary>
		/// Stores both LED flags before sending, because SendSpecialModes builds its word from
		/// them. It needs a traversing camera, whose I2C carries the word.
		/// </summary>
		public void SetLedsParams(bool aTraversingCamera_IsHardwareFullResolutionMode, bool aLocateLedsLive, bool aLocateLedsInCalibrationMode)
		{
			LocateLedsLive = aLocateLedsLive;
			LocateLedsInCalibrationMode = aLocateLedsInCalibrationMode;

			SendSpecialModes(aTraversingCamera_IsHardwareFullResolutionMode);
		}

		#endregion LEDs code

		#region Update illumination

		/// <summary>
		/// Updates the data to control the illumination generators and activates the new configuration.
		/// </summary>
		public void UpdateIllumination(IIlluminationSettings illuminationSettingsDS, IIlluminationSettings illuminationSettingsEV,
			bool isHardwareFullResolutionMode, bool isFpga5M570, IlluminationDevice device, bool isEagleView)
		{
			// Replaces the stored settings before the update, so the per-device values come from
			// the new objects.
			AssignIlluminationSettings(illuminationSettingsDS, illuminationSettingsEV, isHardwareFullResolutionMode);
			UpdateIllumination(isFpga5M570, device, isEagleView);
		} 

		/// <summary>
		/// Updates the configuration to control the illumination generators and activates the new configuration.
		/// </summary>
		public void UpdateIllumination(bool isFpga5M570, IlluminationDevice device, bool isEagleView)
		{
			if (TraversingCamera != null)
			{
				SendSpecialModes(isHardwareFullResolutionMode);
			}

			if (isFpga5M570)
			{
				UpdateIllumination_5M570(device, isEagleView);
			}
			else
			{
				UpdateUVLight_5M240();
			}
		}

        /// <summary>
        /// Dereferences MasterCamera, so call only after initialisation. Only the
        /// I2C-over-camera-port type reconfigures its GPIO pins.
        /// </summary>
        public void UpdateGpioForCP()
        {
            if (MasterCamera.PortType == nqEye.SerialPortType.sptI2CxCP)
            {
                MasterCamera.ConfigureGPIOforI2C();
            }
        }

        /// <summary>
        /// Control code for 5M240 firmware. Do not use anymore.
        /// </summary>
        [Obsolete("Obsolete since FPGA 5M570; only required for backward compatibility to prior controller version.")]
		private void UpdateUVLight_5M240()
		{
			byte iocontrol1 = 0;

			if (illuminationSettingsDS.UVLightEnabled)
				iocontrol1 |= 2; //bit 1

			if (illuminationSettingsDS.FrontLightEnabled)
				iocontrol1 |= 0x4; //bit 2

			if (illuminationSettingsDS.BackLight1Enabled)
				iocontrol1 |= 0x8; //bit 3

			// Send the changed values to the stripe camera (1) 
			MasterCamera.I2C.RefreshIOSpecialStrobed_5M240(iocontrol1);
		}

		/// <summary>
		/// A disabled device is sent a duration of 0, which leaves only the DS/EagleView flag in
		/// the control byte.
		/// </summary>
		private void UpdateIllumination_5M570(IlluminationDevice device, bool isEagleView)
		{
			IlluminationDeviceInfo info = GetDeviceSpecificIlluminationSettings(device, isEagleView);
			SendFlashDurationOverI2C_5M570(device, info.DeviceEnabled ? info.FlashDurationInMicrons : 0, isEagleView);
		}

		/// <summary>
		/// The scaled duration keeps only bits 2 to 7 and is ORed with the selector, 2 for DS or 4
		/// for EagleView. For example, 40 µs gives 50, which masks to 48, so DS sends 50 and
		/// EagleView sends 52. Durations above 255 scaled units lose their high bits. Returns the
		/// I2C result code.
		/// </summary>
		public int SendFlashDurationOverI2C_5M570(IlluminationDevice device, double flashDurationInMicrons, bool isEagleView)
		{
			uint flashDuration = (uint)(flashDurationInMicrons * FpgaFlashTimingFactor);

			byte iocontrol1 = isEagleView ? (byte)(4) : (byte)(2);
			iocontrol1 |= (byte)((flashDuration) & 0b11111100);

			return MasterCamera.I2C.RefreshIOSpecialStrobed_5M570(device, iocontrol1);
		}

		/// <summary>
		/// Any enum value without its own case falls back to the front-light settings. The exposure
		/// offset is shared by all devices of one settings object.
		/// </summary>
		private IlluminationDeviceInfo GetDeviceSpecificIlluminationSettings(IlluminationDevice device, bool isEagleView)
		{
			IIlluminationSettings illuminationSettings = isEagleView ? illuminationSettingsEV : illuminationSettingsDS;

			IlluminationDeviceInfo deviceInfo;
			switch (device)
			{
				case IlluminationDevice.UVLight:
					deviceInfo.DeviceEnabled = illuminationSettings.UVLightEnabled;
					deviceInfo.FlashDurationInMicrons = illuminationSettings.UVLightFlashDurationInMicrons;
					deviceInfo.FlashDelayInMicrons = illuminationSettings.UVLightFlashDelayInMicrons;
					deviceInfo.ExposureTimeOffsetInMicrons = illuminationSettings.ExposureTimeOffsetInMicrons;
					break;
				case IlluminationDevice.BackLight1:
					deviceInfo.DeviceEnabled = illuminationSettings.BackLight1Enabled;
					deviceInfo.FlashDurationInMicrons = illuminationSettings.BackLight1FlashDurationInMicrons;
					deviceInfo.FlashDelayInMicrons = illuminationSettings.BackLight1FlashDelayInMicrons;
					deviceInfo.ExposureTimeOffsetInMicrons = illuminationSettings.ExposureTimeOffsetInMicrons;
					break;
				case IlluminationDevice.BackLight2:
					deviceInfo.DeviceEnabled = illuminationSettings.BackLight2Enabled;
					deviceInfo.FlashDurationInMicrons = illuminationSettings.BackLight2FlashDurationInMicrons;
					deviceInfo.FlashDelayInMicrons = illuminationSettings.BackLight2FlashDelayInMicrons;
					deviceInfo.ExposureTimeOffsetInMicrons = illuminationSettings.ExposureTimeOffsetInMicrons;
					break;
				case IlluminationDevice.FrontLight:
				default:
					deviceInfo.DeviceEnabled = illuminationSettings.FrontLightEnabled;
					deviceInfo.FlashDurationInMicrons = illuminationSettings.FrontLightFlashDurationInMicrons;
					deviceInfo.FlashDelayInMicrons = illuminationSettings.FrontLightFlashDelayInMicrons;
					deviceInfo.ExposureTimeOffsetInMicrons = illuminationSettings.ExposureTimeOffsetInMicrons;
					break;
			}

			return deviceInfo;
		}

		/// <summary>
		/// Sets one camera's exposure, flash duration and delay from all devices of the chosen
		/// settings object. A null camera is skipped, which keeps callers like
		/// ApplyUpdatedIlluminationData safe when no traversing camera exists.
		/// </summary>
		private void SetCameraIllumination(nqEye camera, bool isEagleView = false)
		{
			if (camera == null)
			{
				return;
			}

			uint exposureTimeInMicrons, flashDuration;
			int flashDelay;
			GetIlluminationTimings(out exposureTimeInMicrons, out flashDuration, out flashDelay, isEagleView);
			camera.SetIllumination(exposureTimeInMicrons, flashDuration, flashDelay, isFpga5M570);
		}

		private int NumberOfIlluminationDevices
		{
			get
			{
				// Counts enum names, so GetIlluminationTimings assumes the devices are numbered
				// 0..count-1 without gaps.
				return Enum.GetNames(typeof(IlluminationDevice)).Length;
			}
		}

		/// <summary>
		/// Exposure is the largest ceil(duration) plus offset over enabled devices, but at least
		/// MinimumExposureTimeInMicrons. The flash duration equals that exposure. The delay is the
		/// largest delay of any device, enabled or not. Example: front 30.2 µs and UV 100 µs, both
		/// enabled with offset 5, give 36 and 105, so exposure and flash are 105. With front alone,
		/// 36 is raised to 40.
		/// </summary>
		private void GetIlluminationTimings(out uint exposureTimeInMicrons, out uint flashDuration, out int flashDelay, bool isEagleView)
		{
			exposureTimeInMicrons = 0;
			flashDuration = 0;
			flashDelay = 0;

			for (int deviceIndex = 0; deviceIndex < NumberOfIlluminationDevices; deviceIndex++)
			{
				IlluminationDeviceInfo info = GetDeviceSpecificIlluminationSettings((IlluminationDevice)deviceIndex, isEagleView);
				if (info.DeviceEnabled)
				{
					exposureTimeInMicrons = Math.Max(exposureTimeInMicrons, (uint)((int)Math.Ceiling(info.FlashDurationInMicrons) + info.ExposureTimeOffsetInMicrons));
				}
				exposureTimeInMicrons = Math.Max(MinimumExposureTimeInMicrons, exposureTimeInMicrons);
				flashDuration = exposureTimeInMicrons;
				flashDelay = Math.Max(flashDelay, info.FlashDelayInMicrons);
			}
		}

		#endregion

		#region Trigger offset code

		public double GetTriggerOffset_mm()
		{
			return triggerOffset_mm;
		}

		/// <summary>
		/// Wraps the offset into [0, distance): -3 with a 10 mm distance becomes 7, and 23 becomes
		/// 3. The distance must be positive or the loops never end. The wrapped value is stored
		/// even if sending is disabled. It is then converted to full encoder pulses, truncating: 7
		/// mm at 0.1 mm per pulse and factor 1.0 gives 70.
		/// </summary>
		public void SetTriggerOffset_mm(double aTriggerOffset_mm, double aDistanceBetweenImages_mm, bool aIsHardwareFullResolutionMode, double aEncoderResolution_mm, double aCorrectionFactor)
		{
			double tmp = aTriggerOffset_mm;
			while (tmp < 0)
			{
				tmp += aDistanceBetweenImages_mm;
			}
			while (tmp >= aDistanceBetweenImages_mm)
			{
				tmp -= aDistanceBetweenImages_mm;
			}

			triggerOffset_mm = tmp;

			int potFullEncoderPulses = (int)((triggerOffset_mm / aEncoderResolution_mm)/aCorrectionFactor);
			
			SendTriggerOffsetFromSystem(potFullEncoderPulses, aIsHardwareFullResolutionMode);
		}

		public void ChangeTriggerOffset_mm(double aDelta_mm, double aDistanceBetweenImages_mm, bool aIsHardwareFullResolutionMode, double aEncoderResolution_mm)
		{
			// Always uses a correction factor of 1.0, whatever factor the last SetTriggerOffset_mm
			// call used.
			SetTriggerOffset_mm(triggerOffset_mm + aDelta_mm, aDistanceBetweenImages_mm, aIsHardwareFullResolutionMode, aEncoderResolution_mm, 1.0);
		}

		public ushort CurrentDistanceBetweenImages_EncoderPulses
		{
			get
			{
				return currentDistanceBetweenImages_EncoderPulses;
			}
		}

		public bool IsHardwareFullResolutionMode
		{
			get
			{
				return isHardwareFullResolutionMode;
			}
		}

		/// <summary>
		/// Reverses the encoding in SendDistanceBetweenImages: add 2, then double in half
		/// resolution. A stored 48 in half resolution gives 100 full pulses, times the encoder
		/// resolution. Clamped small distances do not round-trip; a requested 3 full pulses reads
		/// back as 6.
		/// </summary>
		public double CurrentDistanceBetweenImages_mm(double aEncoderResolution_mm)
		{
			int actFullEncoderPulses;
			if (isHardwareFullResolutionMode)
			{
				actFullEncoderPulses = currentDistanceBetweenImages_EncoderPulses + 2;
			}
			else
			{
				actFullEncoderPulses = (currentDistanceBetweenImages_EncoderPulses + 2) << 1;
			}
			return aEncoderResolution_mm * actFullEncoderPulses;
		}

		public event NotifyUpdateSpecialModesHandler NotifyUpdateSpecialModes;
		public event NotifyUpdateDistanceBetweenImagesHandler NotifyUpdateDistanceBetweenImages;

		/// <summary>
		/// Sends the special modes first, with live LED locating forced on. It then encodes the
		/// distance: halve in half resolution, subtract 2, at least 1. So 100 full pulses become 48
		/// in half resolution or 98 in full resolution. Subscribers are notified before the offset
		/// is optionally reset or clamped. Needs a traversing camera for the I2C link.
		/// </summary>
		public void SendDistanceBetweenImages_FullEncoderPulses(int aDistanceBetweenImages_FullEncoderImpulses, bool aIsHardwareFullResolutionMode, ResetTriggerOffsetControl aResetTriggerOffset)
		{
			isHardwareFullResolutionMode = aIsHardwareFullResolutionMode;
			LocateLedsLive = true;
			SendSpecialModes(isHardwareFullResolutionMode);

			int actDistanceBetweenImages_EncoderPulses;
			if (isHardwareFullResolutionMode)
			{
				actDistanceBetweenImages_EncoderPulses = aDistanceBetweenImages_FullEncoderImpulses;
			}
			else
			{
				actDistanceBetweenImages_EncoderPulses = aDistanceBetweenImages_FullEncoderImpulses >> 1;
            }
			actDistanceBetweenImages_EncoderPulses -= 2;
			if (actDistanceBetweenImages_EncoderPulses <= 0)
			{
				actDistanceBetweenImages_EncoderPulses = 1;
			}
			currentDistanceBetweenImages_EncoderPulses = (ushort)actDistanceBetweenImages_EncoderPulses; // in the controller, 2 full encoder impulses are subtracted in each case
			TraversingCamera.I2C.SendIOExpanderOfCamera4InstructionWithClockSignal(0x0000, currentDistanceBetweenImages_EncoderPulses);
			NotifyUpdateDistanceBetweenImagesHandler handler = NotifyUpdateDistanceBetweenImages;
			if (handler != null)
			{
				handler(isHardwareFullResolutionMode, currentDistanceBetweenImages_EncoderPulses, aResetTriggerOffset);
			}

			if (aResetTriggerOffset == ResetTriggerOffsetControl.tocResetToZero)
			{
				SendTriggerOffset_FullEncoderPulses(0, isHardwareFullResolutionMode);
			}
			else if (aResetTriggerOffset == ResetTriggerOffsetControl.tocSetToMaxValue)
			{
				// Both fields carry the same encoding, so they compare directly. If the offset now
				// exceeds the distance, it is re-sent as the full distance, which encodes to the
				// same value.
				if (currentDistanceBetweenImages_EncoderPulses < currentTriggerOffset_EncoderPulses) // if not, you don't need to do anything
				{
					SendTriggerOffset_FullEncoderPulses(aDistanceBetweenImages_FullEncoderImpulses, isHardwareFullResolutionMode);
				}
			}
		}

		public event NotifyUpdateTriggerOffsetHandler NotifyUpdateTriggerOffset;

		/// <summary>
		/// Checked outside and inside the lock, so a debug override taking the lock concurrently is
		/// not overwritten by a system send that passed the first check.
		/// </summary>
		private void SendTriggerOffsetFromSystem(int aTriggerOffset_FullEncoderImpulses, bool aIsHardwareFullResolutionMode)
		{
			if (!DisableSendTriggerOffsetFromSystem)
			{
				lock (lockSendTriggerOffset)
				{
					if (!DisableSendTriggerOffsetFromSystem)
					{
						SendTriggerOffset_FullEncoderPulses(aTriggerOffset_FullEncoderImpulses, aIsHardwareFullResolutionMode);
					}
				}
			}
		}

		/// <summary>
		/// The flag is set before the lock. While it is true, system offsets are dropped and this
		/// method sends the given value. Passing false only re-enables system sending and sends
		/// nothing.
		/// </summary>
		public void SendTriggerOffsetFromDebug(int aTriggerOffset_FullEncoderPulses, bool aDisableFromSystem, bool aIsHardwareFullResolutionMode)
		{
			DisableSendTriggerOffsetFromSystem = aDisableFromSystem;
			lock (lockSendTriggerOffset)
			{
				if (aDisableFromSystem)
				{
					SendTriggerOffset_FullEncoderPulses(aTriggerOffset_FullEncoderPulses, aIsHardwareFullResolutionMode);
				}
			}
		}

		public ushort CurrentTriggerOffset_EncoderPulses
		{
			get
			{
				return currentTriggerOffset_EncoderPulses;
			}
		}

		/// <summary>
		/// Same reverse conversion as the distance: add 2, double in half resolution, times the
		/// encoder resolution.
		/// </summary>
		public double CurrentCurrentTriggerOffset_mm(double aEncoderResolution_mm)
		{
			int actFullEncoderPulses;
			if (isHardwareFullResolutionMode)
			{
				actFullEncoderPulses = currentTriggerOffset_EncoderPulses + 2;
			}
			else
			{
				actFullEncoderPulses = (currentTriggerOffset_EncoderPulses + 2) << 1;
            }
			return aEncoderResolution_mm * actFullEncoderPulses;
		}

		object lockSendTriggerOffset = new object();
		DateTime lastSendTriggerOffset = DateTime.Now;

		/// <summary>
		/// Updates the shared resolution-mode field, encodes like the distance (halve if not full
		/// resolution, minus 2, at least 1) and writes it with selector 0x2000. 0 requested pulses
		/// always become 1. Callers other than the debug path hold lockSendTriggerOffset.
		/// </summary>
		private void SendTriggerOffset_FullEncoderPulses(int aTriggerOffset_FullEncoderPulses, bool aIsHardwareFullResolutionMode)
		{
			isHardwareFullResolutionMode = aIsHardwareFullResolutionMode;
			DateTime now = DateTime.Now;
			int actTriggerOffset_EncoderPulses;
			if (isHardwareFullResolutionMode)
			{
				actTriggerOffset_EncoderPulses = aTriggerOffset_FullEncoderPulses;
			}
			else
			{
				actTriggerOffset_EncoderPulses = aTriggerOffset_FullEncoderPulses >> 1;
            }
			actTriggerOffset_EncoderPulses -= 2;
			if (actTriggerOffset_EncoderPulses <= 0)
			{
				actTriggerOffset_EncoderPulses = 1;
			}
			currentTriggerOffset_EncoderPulses = (ushort)actTriggerOffset_EncoderPulses;
			TraversingCamera.I2C.SendIOExpanderOfCamera4InstructionWithClockSignal(0x2000, currentTriggerOffset_EncoderPulses);
			lastSendTriggerOffset = now;
			NotifyUpdateTriggerOffsetHandler handler = NotifyUpdateTriggerOffset;
			if (handler != null)
			{
				handler(isHardwareFullResolutionMode, currentTriggerOffset_EncoderPulses);
			}
		}

		#endregion Trigger offset code

		#region Special mode code

		/// <summary>
		/// Code for 5M240 firmware. Do not use anymore.
		/// </summary>
		[Obsolete("Obsolete since FPGA 5M570; only required for backward compatibility to prior controller version.")]
		protected ushort GetCurrentSpecialModes_5M240(bool isHardwareFullResolutionMode)
		{
			ushort resultValue_5M240 = 0;

			// Bit 0: locate the illuminations; bit 1: calibrate the illuminations
			if (LocateLedsLive) // locate illuminations
			{
				resultValue_5M240 |= 0x0001;
			}
			else if (LocateLedsInCalibrationMode) // calibrate illuminations 
			{
				resultValue_5M240 |= 0x0002;
			}

			// Bit 2: hardware full resolution mode
			if (isHardwareFullResolutionMode)
			{
				resultValue_5M240 |= 0x0004;
			}
			// Bit 3: UV illumination
			if (illuminationSettingsDS.UVLightEnabled)
			{
				resultValue_5M240 |= 0x0008;
			}
			// Bit 4: Front light illumination
			if (illuminationSettingsDS.FrontLightEnabled)
			{
				resultValue_5M240 |= 0x0010;
			}
			// Bit 5: Back light 1 illumination
			if (illuminationSettingsDS.BackLight1Enabled)
			{
				resultValue_5M240 |= 0x0020;
			}

			return resultValue_5M240;
		}

		public ushort CurrentSpecialModes
		{
			get
			{
				return currentSpecialModes;
			}
		}

		/// <summary>
		/// Both 5M240 and 5M570 controllers get the word built by the legacy builder. The word uses
		/// selector 0x4000 on the traversing camera's I2C, so a traversing camera must exist.
		/// Subscribers receive the distance that is currently stored, not a new one.
		/// </summary>
		public void SendSpecialModes(bool aIsHardwareFullResolutionMode)
		{
			isHardwareFullResolutionMode = aIsHardwareFullResolutionMode;

			currentSpecialModes = GetCurrentSpecialModes_5M240(isHardwareFullResolutionMode);

			TraversingCamera.I2C.SendIOExpanderOfCamera4InstructionWithClockSignal(0x4000, currentSpecialModes);
			NotifyUpdateSpecialModesHandler handler = NotifyUpdateSpecialModes;
			if (handler != null)
			{
				handler(aIsHardwareFullResolutionMode, this.CurrentDistanceBetweenImages_EncoderPulses);
			}
		}

		#endregion Special mode code

		#region Stripe Camera Thread Code

		#region Members and Events

        private int iCameraStatusCycles = 1;

		/// <summary>
		/// Buffer counts recorded at init. The stripe loop keeps image IDs modulo the stripe count,
		/// and both appear in locked-buffer log messages.
		/// </summary>
		int numberOfDriverImageBuggersPerStripeCamera;
		int numberOfDriverImageBuggersForTraversingCamera;

		bool cameraInitializedOK = false;

		public readonly int NumberOfStripeCamerasExpected;
		public readonly bool TraversingCameraExpected;

		protected readonly bool UseSimulation;

		protected bool _enableMissingTriggerDetection;

		/// <summary>
		/// Reused for every GetImageInfo call in the stripe thread, so it is valid only right after
		/// the call that filled it.
		/// </summary>
		private uEye.UEYEIMAGEINFO imageInfo;
		/// <summary>
		/// Device timestamp of the master's latest image, passed as the frame's hardware timestamp.
		/// It is updated even while a skip is pending.
		/// </summary>
		private long lastTimeStamp0;

		#endregion

		#region Properties

		/// <summary>
		/// Camera ID 1 is the master. It owns the I2C link to the controller for triggers, outputs
		/// and illumination. Returns null before init, and can also return null if slot 0 was never
		/// filled.
		/// </summary>
		public nqEye MasterCamera 
		{ 
			get
			{
				if (m_uEyes == null)
				{
					return null;
				}
				return m_uEyes[0];
			}
		}

		public nqEye[] StripeCameras { get { return m_uEyes; } }

        /// <summary>
        /// Returns true if all stripe cameras have an angled backing bar configuration.
        /// Returns false if there are no stripe cameras.
        /// </summary>
        public bool HasAngledBackingBarConfiguration
        {
            get
            {
                if (this.StripeCameras == null)
                {
                    return false;
                }
                else
                {
                    return this.StripeCameras.All(p => p.HasBackingBarAngledConfiguration());
                }
            }
        }

		public nqEye TraversingCamera { get; private set; }
        public nqIStepperMotor TraversingCameraStepperMotor { get; private set; }

        public bool IsSCRunning
        {
            get { return CurrentStripeCameraState == State.Running; }
        }

        public bool IsTCRunning
        {
            get { return CurrentTraversingCameraState == State.Running; }
        }
        public bool CameraInitializedOK
		{
			get
			{
				return cameraInitializedOK;
			}
		}

        public State DesiredStripeCameraState
        {
            get { return desiredStripeCameraState; }
        }

		public int NumberOfMissingTriggerAsEmergencyError
		{
			get
			{
				return Const.MissedTriggerAsEmergencyError;
			}
		}

		/// <summary>
		/// Enabling restarts the three-frame warm-up, so the first intervals after the change are
		/// not compared with stale timestamps.
		/// </summary>
		public bool EnableMissingTriggerDetection
		{
			get
			{
				return _enableMissingTriggerDetection;
			}
			set
			{
				if (value == _enableMissingTriggerDetection)
				{
					return;
				}
				if (value)
				{
					skipIdsTimingMeasure = 3;
				}
				_enableMissingTriggerDetection = value;
			}
		}

		/// <summary>
		/// Reads cameraSettings, which is only set by InitCameras, so pausing and resuming require
		/// a prior InitCameras.
		/// </summary>
		private bool ChangeInspectionActiveStateAllowed
		{
			get
			{
				return cameraSettings.IsInspectionEnabled;
			}
		}
		#endregion

		#region DBG_TRAVERSE_READ
		/// <summary>
		/// Two-second TimeSpan available to derived classes.
		/// </summary>
		protected static readonly TimeSpan WaitBeforeTakingTraversingCameraSyncLedsImage = new TimeSpan(0, 0, 2);
		#region Traverse Read statistic
		private const string traversingCameraSyncLedOutOfFieldOfViewMessageFormat = "uEyeThread.ReadTraversingCameraSyncLedsState: At least one traversing camera sync LED is out of field of view. syncLed3YAbsolute = {0}; syncLed2YAbsolute = {1}; syncLed1YAbsolute = {2}; syncLed0YAbsolute = {3}; cameraStripeHeight = {4}.";
		#endregion

		private bool showTraversingCameraSyncLedOutOfFieldOfViewMessage = true;
		#endregion

        private object changeStripeCameraStateLockObject = new object();
        private object changeTraversingCameraStateLockObject = new object();
        /// <summary>
        /// Marshalled struct size passed with each GetImageInfo call so the driver knows how much
        /// it may write.
        /// </summary>
        private int imageInfoSize = System.Runtime.InteropServices.Marshal.SizeOf(typeof(uEye.UEYEIMAGEINFO));
        private double fpga_mm = 1.0;

		/// <summary>
        /// If set, the I2C return code of disabling the global trigger is not checked.
		/// </summary>
		private bool specialCaseDisableCheckI2CReturnCode;

        /// <summary>
        /// Indicates whether at least one StripeCamera is unable to get an empty image buffer
        /// </summary>
        private bool allStripeBuffersLocked = false;


        /// <summary>
        /// Indicates whether the TraversingCamera is unable to get an empty image buffer
        /// </summary>
        private bool allTraversingBuffersLocked = false;

        #region Defects indicator for stop

        private Form CalibrationMessageForm;

        /// <summary>
        /// Lower bound applied to the computed exposure, and therefore to the flash duration set on
        /// each camera.
        /// </summary>
        private const uint MinimumExposureTimeInMicrons = 40;

        #endregion

        #region State changes

		/// <summary>
		/// Has no effect unless a stripe thread is live, meaning not NotYetStarted, Stopped or
		/// Exception. It pumps window messages while spinning, so a UI-thread caller keeps painting
		/// until the thread reports the new state. noWait only posts the request. The lock keeps
		/// two callers from posting competing states.
		/// </summary>
		public void ChangeStripeCameraStateSync(State desiredState, bool noWait = false)
		{
			lock (changeStripeCameraStateLockObject)
			{
				if (CurrentStripeCameraState != State.NotYetStarted && CurrentStripeCameraState != State.Stopped && CurrentStripeCameraState != State.Exception)
				{
					desiredStripeCameraState = desiredState;
					if (!noWait)
					{
						while (CurrentStripeCameraState != desiredState)
						{
							Application.DoEvents();
						}
					}
				}
			}
		}

		/// <summary>
		/// Accepted only while the thread is neither idle nor Running, in practice Paused. The
		/// thread then resumes, waits for one master image, delivers that frame and drops back to
		/// Paused. The caller does not wait.
		/// </summary>
		public void PulseStripeCameraStateSync()
		{
			lock (changeStripeCameraStateLockObject)
			{
				if (CurrentStripeCameraState != State.NotYetStarted && CurrentStripeCameraState != State.Stopped && CurrentStripeCameraState != State.Exception && CurrentStripeCameraState != State.Running)
				{
					desiredStripeCameraState = State.Pulse;
				}
			}
		}

		/// <summary>
		/// Unlike ChangeStripeCameraStateSync this also accepts NotYetStarted, so it can wait for a
		/// thread that has not reported its first state yet. It always waits.
		/// </summary>
		public void ChangeStripeCameraUndefinedStateSync(State desiredState)
		{
			lock (changeStripeCameraStateLockObject)
			{
				if (CurrentStripeCameraState != State.Stopped && CurrentStripeCameraState != State.Exception)
				{
					desiredStripeCameraState = desiredState;
					while (CurrentStripeCameraState != desiredState)
					{
						Application.DoEvents();
					}
				}
			}
		}

		/// <summary>
		/// Spins against the desired field rather than the argument. Same liveness guard and
		/// message pumping as the stripe variant.
		/// </summary>
		public void ChangeTraversingCameraStateSync(State desiredState)
		{
			lock (changeTraversingCameraStateLockObject)
			{
				if (CurrentTraversingCameraState != State.NotYetStarted && CurrentTraversingCameraState != State.Stopped && CurrentTraversingCameraState != State.Exception)
				{
					desiredTraversingCameraState = desiredState;
					while (CurrentTraversingCameraState != desiredTraversingCameraState)
					{
						Application.DoEvents();
					}
				}
			}
		}

		public State GetCurrentStripeCameraState()
		{
			return CurrentStripeCameraState;
		}

        #endregion

        #region Virtual event handlers

		public virtual void StartLedSynchronistaionCalibration()
		{
		}

		protected virtual void doEventTimeOut()
		{
		}

		protected virtual void triggerTraversingCamera()
		{
		}

		/// <summary>
		/// Raised on each master-camera timeout, so subscribers are notified once per timed-out
		/// wait, not once per stop.
		/// </summary>
		protected virtual void doEventMachineStopped()
		{
			DelegateMachineZeroSpeed handler = NotifyMachineZeroSpeed;
			if (handler != null)
			{
				handler();
			}
		}

		public virtual void doSynchroniseStatisticCounters()
		{
		}

		protected virtual void doEventUpdateInfos()
		{
		}

		/// <summary>
		/// Releases each camera's buffer of a frame that will not be delivered. A camera that never
		/// returned an image has IntPtr.Zero here.
		/// </summary>
		protected virtual void UnlockAllBuffers(IntPtr[] lastStripes)
		{
			for (int i = 0; i < m_uEyes.Length; i++)
			{
				TubeLog.nqLog.LogTraceInfo("Camera {0}: Unlocking buffer at address: {1}.", i, lastStripes[i]);
				m_uEyes[i].UnlockSeqBuf(-1, lastStripes[i]);
			}
		}

        #endregion

        #region Thread functions

		/// <summary>
		/// Lets the catch block also receive corrupted-state exceptions such as access violations
		/// from the native driver on .NET Framework. The thread can then record the Exception state
		/// instead of terminating silently.
		/// </summary>
		[System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
		private void StripeCameraThreadFunction(int aThreadId)
		{
			TubeLog.nqLog.LogInfo("New stripe camera thread with sequency ID {0} is started.", aThreadId);
			try
			{
				int[] imageIDs = new int[NumberOfStripeCamerasExpected];
				int[] previousImageIDs = new int[NumberOfStripeCamerasExpected];
				IntPtr[] lastStripes = new IntPtr[NumberOfStripeCamerasExpected];
				int[] returnCodes = new int[NumberOfStripeCamerasExpected];
				long[] lastTimestamps = new long[NumberOfStripeCamerasExpected];
				long[] currentTimestamps = new long[NumberOfStripeCamerasExpected];
				long[] lastTimestampDifferences = new long[NumberOfStripeCamerasExpected];
				long[] currentTimestampDifferences = new long[NumberOfStripeCamerasExpected];
				// One entry per stripe camera, and at least 4, as the frame handler reads the first two
				// whatever the camera count.
				int[] missedTriggers = new int[Math.Max(4, NumberOfStripeCamerasExpected)];
				topLines = new int[NumberOfStripeCamerasExpected];
				SkipStripes = new int[NumberOfStripeCamerasExpected];
				// Number of complete frames at sufficient speed that only record timestamps before
				// missed-trigger comparison starts. Re-armed after every pause, emergency, timeout
				// or slowdown.
				skipIdsTimingMeasure = 3;
				double minSpeedMissedTriggerDetect = GetMinSpeedMissedTriggerDetect_m_per_sec();
				// Starting with Paused makes the first pass stop the cameras and wait for a
				// Running or Pulse request.
				desiredStripeCameraState = State.Paused;
				bool emergencyError = false;
				bool[] firstTimeout = new bool[m_uEyes.Length];

				while (desiredStripeCameraState != State.Stopped)
				{
					// A missed-trigger or capture-status error from the previous pass restarts all
					// stripe cameras without the GPIO reconfiguration. It realigns every top line
					// to camera 0 and clears the counters so the restarted cameras begin in step.
					if (emergencyError)
					{
						TubeLog.nqLog.LogWarning("Camera thread with sequency ID {0} starts to handle an emergency error.", aThreadId);
						PauseStripeCameras(previousImageIDs, lastStripes, true);
						skipIdsTimingMeasure = 3;
						for (int i = 0; i < NumberOfStripeCamerasExpected; i++)
						{
							topLines[i] = topLines[0];
							missedTriggers[i] = 0;
						}
						doSynchroniseStatisticCounters();
						ResumeStripeCameras(true);
						allStripeBuffersLocked = false;
						emergencyError = false;
						TubeLog.nqLog.LogWarning("Camera thread with sequency ID {0} is finished handling an emergency error.", aThreadId);
					}

					// Blocks in 250 ms sleeps until another state is requested. Only Running or
					// Pulse restart capture; a Stopped request falls through and ends the loop.
					if (desiredStripeCameraState == State.Paused)
					{
						PauseStripeCameras(previousImageIDs, lastStripes, false);
						CurrentStripeCameraState = State.Paused;
						while (desiredStripeCameraState == State.Paused)
						{
							System.Threading.Thread.Sleep(250);
						}
						if (desiredStripeCameraState == State.Running || desiredStripeCameraState == State.Pulse)
						{
							ResumeStripeCameras(false);
							CurrentStripeCameraState = State.Running;
							skipIdsTimingMeasure = 3;
							for (int i = 1; i < NumberOfStripeCamerasExpected; i++)
							{
								topLines[i] = topLines[0];
							}
							doSynchroniseStatisticCounters();
						}
					}

					// Re-arms the one-time timeout handling for every camera on each pass.
					for (int i = 0; i < m_uEyes.Length; i++)
					{
						firstTimeout[i] = true;
					}

					if (desiredStripeCameraState != State.Running && desiredStripeCameraState != State.Pulse)
					{
						continue;
					}

					bool allImagesReceived = true;
					bool timedOut = false;

					// In simulation the pending skips become missing triggers inside the
					// simulator, so timing detection sees real gaps instead of the skip branch
					// dropping frames.
					if (UseSimulation && TotalSkipStripes > 0)
					{
						for (int i = 0; i < m_uEyes.Length; i++)
						{
							m_uEyes[i].mEyeSim.SimulateMissingTriggers(SkipStripes[i]);
							SkipStripes[i] = 0;
						}
						TotalSkipStripes = 0;
					}

					// Wait for the image of the master camera
					do
					{
						returnCodes[0] = m_uEyes[0].WaitForNextImage(Const.WaitForNextImageMasterCameraTimeout, ref lastStripes[0], ref imageIDs[0]);
						if (returnCodes[0] == 122) // IS_TIMED_OUT
						{
							timedOut = true;
							CameraErrors.StripeCameras.IS_TIMED_OUT_Errors++;
							doEventTimeOut();
							// The trigger counter is cleared only after more than five triggers,
							// so very short runs keep accumulating across stops.
							if (TriggersSinceLastMachineStopCounter > 5)
							{
								TriggersSinceLastMachineStopCounter = 0;
							}
							doEventMachineStopped();
							if (m_uEyes.Length > 1)
							{
								if (firstTimeout[0])
								{
									TubeLog.nqLog.LogInfo("Camera 0: WaitForNextImage timed out for the first time since the last stripe arrived.");
									RestartStripeCameras(previousImageIDs, lastStripes);
									firstTimeout[0] = false;
								}
							}
							else
							{
								if (firstTimeout[0])
								{
									TubeLog.nqLog.LogError("Camera 0: WaitForNextImage timed out although a trigger took place.");
									firstTimeout[0] = false;
								}
								TubeLog.nqLog.LogTraceInfo("Camera 0: Unlocking buffer at address: {0}.", lastStripes[0]);
								m_uEyes[0].UnlockSeqBuf(-1, lastStripes[0]);
							}
						}
					}
					while (returnCodes[0] == 122 && desiredStripeCameraState == State.Running);

					// A pulse takes exactly one master wait and then returns to Paused. If an
					// image arrived, this frame is still processed below.
					if (desiredStripeCameraState == State.Pulse)
					{
						desiredStripeCameraState = State.Paused;
						CurrentStripeCameraState = State.Paused;
					}
					firstTimeout[0] = false;
					double currentSpeed = GetCurrentSpeed_m_per_sec();

					if (returnCodes[0] == 0) // IS_SUCCESS
					{
						m_uEyes[0].GetImageInfo(imageIDs[0], ref imageInfo, imageInfoSize);
						long timestamp = (long)imageInfo.u64TimestampDevice;
						lastTimeStamp0 = timestamp;
						// While a skip is pending on a real camera, the timestamp is not updated,
						// so the skipped image does not enter the interval calculation.
						if (UseSimulation || SkipStripes[0] <= 0)
						{
							currentTimestamps[0] = timestamp;
						}
					}

					// Reached when the master timed out and the state left Running. The pass is
					// abandoned without waiting for the slaves.
					if (returnCodes[0] == 122)
					{
						continue;
					}

					TriggersSinceLastMachineStopCounter++;
					triggerTraversingCamera();

					// Wait for the images of the slave cameras
					for (int i = 1; i < m_uEyes.Length; i++)
					{
						returnCodes[i] = m_uEyes[i].WaitForNextImage(Const.WaitForNextImageSlaveCamerasTimeout, ref lastStripes[i], ref imageIDs[i]);
					}

					for (int cameraIndex = 0; cameraIndex < m_uEyes.Length; cameraIndex++)
					{
						bool evaluateAgain;
						// Each camera's code is classified, and a re-evaluation happens only when
						// a reconnect wait produced a new code. Any code other than 0 marks the
						// frame incomplete.
						do
						{
							evaluateAgain = false;
							switch (returnCodes[cameraIndex])
							{
								case 0: // IS_SUCCESS
								{
									TubeLog.nqLog.LogTraceInfo("Camera {0}: WaitForNextImage: imageID = {1}; buffer address: {2}.", cameraIndex, imageIDs[cameraIndex], lastStripes[cameraIndex]);
									int imageIDDifference = imageIDs[cameraIndex] - previousImageIDs[cameraIndex];
									if (imageIDDifference != 1)
									{
										TubeLog.nqLog.LogWarning("Camera {0}: WaitForNextImage: imageIDDifference = {1}.", cameraIndex, imageIDDifference);
									}
									// Stored modulo the driver buffer count before the next
									// difference is computed.
									previousImageIDs[cameraIndex] = imageIDs[cameraIndex] % numberOfDriverImageBuggersPerStripeCamera;
									if (UseSimulation || SkipStripes[cameraIndex] <= 0)
									{
										m_uEyes[cameraIndex].GetImageInfo(imageIDs[cameraIndex], ref imageInfo, imageInfoSize);
										currentTimestamps[cameraIndex] = (long)imageInfo.u64TimestampDevice;
									}
									break;
								}
								// A capture status always forces an emergency restart on the next
								// pass. The flags are counted; running out of destination memory
								// unlocks all buffers; an unready device may be waited for.
								case 3: // capture status
								{
									emergencyError = true;
									CameraErrors.StripeCameras.IS_CAP_STATUS_Errors.Total++;
									TubeLog.nqLog.LogError("Camera {0}: WaitForNextImage returned CAPTURE_STATUS; imageID = {1}; buffer address: {2}.", cameraIndex, imageIDs[cameraIndex], lastStripes[cameraIndex]);
									nqEyeStatus.nqEyeStatusFlags status = nqEyeStatus.CaptureStatusAndLogErrors(m_uEyes, cameraIndex, true);
									if (status == 0)
									{
										CameraErrors.StripeCameras.IS_CAP_STATUS_Errors.NONE_Errors++;
									}
									if (status.HasFlag(nqEyeStatus.nqEyeStatusFlags.IS_CAP_STATUS_API_NO_DEST_MEM))
									{
										CameraErrors.StripeCameras.IS_CAP_STATUS_Errors.IS_CAP_STATUS_API_NO_DEST_MEM_Errors++;
										allStripeBuffersLocked = true;
										TubeLog.nqLog.LogInfo("Camera {0}: Trying to unlock all buffers.", cameraIndex);
										int lockedBuffers = m_uEyes[cameraIndex].UnlockAllImageBuffers();
										if (lockedBuffers == 0)
										{
											TubeLog.nqLog.LogInfo("Camera {0}: All buffers were unlocked.", cameraIndex);
										}
										else
										{
											TubeLog.nqLog.LogError("Camera {0}: {1} of {2} buffers are still locked.", cameraIndex, lockedBuffers, numberOfDriverImageBuggersPerStripeCamera);
										}
									}
									if (status.HasFlag(nqEyeStatus.nqEyeStatusFlags.IS_CAP_STATUS_API_IMAGE_LOCKED))
									{
										CameraErrors.StripeCameras.IS_CAP_STATUS_Errors.IS_CAP_STATUS_API_IMAGE_LOCKED_Errors++;
									}
									if (status.HasFlag(nqEyeStatus.nqEyeStatusFlags.IS_CAP_STATUS_DRV_OUT_OF_BUFFERS))
									{
										CameraErrors.StripeCameras.IS_CAP_STATUS_Errors.IS_CAP_STATUS_DRV_OUT_OF_BUFFERS_Errors++;
									}
									if (status.HasFlag(nqEyeStatus.nqEyeStatusFlags.IS_CAP_STATUS_DRV_DEVICE_NOT_READY))
									{
										CameraErrors.StripeCameras.IS_CAP_STATUS_Errors.IS_CAP_STATUS_DRV_DEVICE_NOT_READY_Errors++;
										// Polls the camera with the slave timeout until it returns
										// success or ReconnectTimeout_ms has passed. Any other
										// code counts as still unavailable. On success the new
										// code is re-evaluated as a normal image.
										if (ReconnectTimeout_ms > 0)
										{
											TubeLog.nqLog.LogInfo("Wait up to {0} milliseconds for for camera {1} is available again.", ReconnectTimeout_ms, cameraIndex);
											DateTime waitStart = DateTime.Now;
											TimeSpan waited = TimeSpan.Zero;
											bool waitTimedOut;
											int reconnectReturnCode;
											do
											{
												reconnectReturnCode = m_uEyes[cameraIndex].WaitForNextImage(Const.WaitForNextImageSlaveCamerasTimeout, ref lastStripes[cameraIndex], ref imageIDs[cameraIndex]);
												waited = DateTime.Now - waitStart;
												waitTimedOut = waited.TotalMilliseconds > ReconnectTimeout_ms;
											}
											while (!waitTimedOut && reconnectReturnCode != 0);

											// Reconnecting may reset the pins, so the master's
											// GPIO is reconfigured after the wait whatever its
											// outcome, but only for the I2C-over-camera-port type.
											if (MasterCamera.PortType == nqEye.SerialPortType.sptI2CxCP)
											{
												MasterCamera.ConfigureGPIOforI2C();
											}

											if (!waitTimedOut)
											{
												TubeLog.nqLog.LogInfo("Camera {0} seems to be reconnected after {1} milliseconds.", cameraIndex, waited.TotalMilliseconds);
												returnCodes[cameraIndex] = reconnectReturnCode;
												evaluateAgain = true;
											}
											else
											{
												TubeLog.nqLog.LogInfo("Camera {0} seems to be still not available after wait time of {1} milliseconds.", cameraIndex, ReconnectTimeout_ms);
											}
										}
									}
									if (!evaluateAgain)
									{
										if (status.HasFlag(nqEyeStatus.nqEyeStatusFlags.IS_CAP_STATUS_USB_TRANSFER_FAILED))
										{
											CameraErrors.StripeCameras.IS_CAP_STATUS_Errors.IS_CAP_STATUS_USB_TRANSFER_FAILED_Errors++;
										}
										if (status.HasFlag(nqEyeStatus.nqEyeStatusFlags.IS_CAP_STATUS_DEV_TIMEOUT))
										{
											CameraErrors.StripeCameras.IS_CAP_STATUS_Errors.IS_CAP_STATUS_DEV_TIMEOUT_Errors++;
										}
										if (status.HasFlag(nqEyeStatus.nqEyeStatusFlags.IS_CAP_STATUS_ETH_BUFFER_OVERRUN))
										{
											CameraErrors.StripeCameras.IS_CAP_STATUS_Errors.IS_CAP_STATUS_ETH_BUFFER_OVERRUN_Errors++;
										}
										if (status.HasFlag(nqEyeStatus.nqEyeStatusFlags.IS_CAP_STATUS_ETH_MISSED_IMAGES))
										{
											CameraErrors.StripeCameras.IS_CAP_STATUS_Errors.IS_CAP_STATUS_ETH_MISSED_IMAGES_Errors++;
										}
									}
									break;
								}
								case -1: // IS_NO_SUCCESS
									TubeLog.nqLog.LogError("Camera {0}: WaitForNextImage returned NO_SUCCESS. (General error message.)", cameraIndex);
									CameraErrors.StripeCameras.IS_NO_SUCCESS_Errors++;
									break;
								case 2: // IS_IO_REQUEST_FAILED
									TubeLog.nqLog.LogError("Camera {0}: WaitForNextImage returned IO_REQUEST_FAILED. (An IO request from the uEye driver failed.)", cameraIndex);
									CameraErrors.StripeCameras.IS_IO_REQUEST_FAILED_Errors++;
									break;
								case 17: // IS_CANT_COMMUNICATE_WITH_DRIVER
									TubeLog.nqLog.LogError("Camera {0}: WaitForNextImage returned CANT_COMMUNICATE_WITH_DRIVER. (Communication with the driver failed because no driver has been loaded.)", cameraIndex);
									CameraErrors.StripeCameras.IS_CANT_COMMUNICATE_WITH_DRIVER_Errors++;
									break;
								case 122: // IS_TIMED_OUT
									if (firstTimeout[cameraIndex])
									{
										TubeLog.nqLog.LogError("Camera {0}: WaitForNextImage timed out although a trigger took place.", cameraIndex);
										firstTimeout[cameraIndex] = false;
									}
									CameraErrors.StripeCameras.IS_TIMED_OUT_Errors++;
									timedOut = true;
									break;
								case 125: // IS_INVALID_PARAMETER
									TubeLog.nqLog.LogError("Camera {0}: WaitForNextImage returned INVALID_PARAMETER. (One of the submitted parameters is outside the valid range or is not supported for this sensor or is not available in this mode.)", cameraIndex);
									CameraErrors.StripeCameras.IS_INVALID_PARAMETER_Errors++;
									break;
								case 49: // IS_INVALID_MEMORY_POINTER
									TubeLog.nqLog.LogError("Camera {0}: WaitForNextImage returned INVALID_MEMORY_POINTER. (Invalid pointer or invalid memory ID.)", cameraIndex);
									CameraErrors.StripeCameras.IS_INVALID_MEMORY_POINTER_Errors++;
									break;
								default:
									TubeLog.nqLog.LogError("Camera {0}: WaitForNextImage returned error code: {1}.", cameraIndex, returnCodes[cameraIndex]);
									CameraErrors.StripeCameras.UNKNOWN_Errors++;
									break;
							}
						}
						while (evaluateAgain);

						firstTimeout[cameraIndex] = returnCodes[cameraIndex] != 19;
						allImagesReceived &= returnCodes[cameraIndex] == 0;
					}

					// A timeout on any camera breaks the timestamp chain, so missed-trigger counts
					// are cleared and the warm-up restarts.
					if (timedOut)
					{
						for (int i = 0; i < NumberOfStripeCamerasExpected; i++)
						{
							missedTriggers[i] = 0;
						}
						skipIdsTimingMeasure = 3;
					}

					// Frames are delivered only when no skip is pending or in simulation.
					// Incomplete frames are never delivered; their buffers are unlocked instead.
					if (TotalSkipStripes <= 0 || UseSimulation)
					{
						if (allImagesReceived)
						{
							if (!UseSimulation)
							{
								// Detection runs only after the warm-up and at or above the
								// minimum speed. Each camera's interval is compared with its
								// previous interval: ratio minus 1, rounded. Previous 1000 and
								// current 2000 give 1 missed trigger; 2600 gives 2; 900 gives 0.
								// Negative values are clamped to 0. Reaching the threshold flags
								// an emergency for the next pass.
								if (skipIdsTimingMeasure <= 0 && currentSpeed >= minSpeedMissedTriggerDetect)
								{
									for (int i = 0; i < NumberOfStripeCamerasExpected; i++)
									{
										currentTimestampDifferences[i] = currentTimestamps[i] - lastTimestamps[i];
										double relativeDeviation = currentTimestampDifferences[i] / (double)lastTimestampDifferences[i] - 1.0;
										// Requires a hardware camera timer and enabled detection.
										// A zero previous interval would divide to infinity, so it
										// yields 0.
										missedTriggers[i] = (nqTubeScanVersion.HasHardwareCameraTimer || UseSimulation) && _enableMissingTriggerDetection && lastTimestampDifferences[i] != 0
											? (int)Math.Round(relativeDeviation)
											: 0;
										if (missedTriggers[i] < 0)
										{
											missedTriggers[i] = 0;
										}
										CameraErrors.StripeCameras.TIMING_Errors += missedTriggers[i];
										if (missedTriggers[i] > 0)
										{
											TubeLog.nqLog.LogWarning("Missed trigger detected. Count {0}, cam. index {1}, curr. timestamp diff. {2}, last. timestamp diff. {3}, curr. timestamp {4}, last. timestamp {5}, dVal {6}, speed m/min {7}", missedTriggers[i], i, currentTimestampDifferences[i], lastTimestampDifferences[i], currentTimestamps[i], lastTimestamps[i], relativeDeviation, currentSpeed * 60.0);
											if (missedTriggers[i] >= Const.MissedTriggerAsEmergencyError)
											{
												emergencyError = true;
											}
										}
										lastTimestampDifferences[i] = currentTimestampDifferences[i];
										lastTimestamps[i] = currentTimestamps[i];
									}
								}
								else
								{
									// Warm-up: only records intervals and timestamps. The
									// countdown drops only at speed, and any slow frame resets it
									// to 3.
									for (int i = 0; i < NumberOfStripeCamerasExpected; i++)
									{
										currentTimestampDifferences[i] = currentTimestamps[i] - lastTimestamps[i];
										lastTimestampDifferences[i] = currentTimestampDifferences[i];
										lastTimestamps[i] = currentTimestamps[i];
										missedTriggers[i] = 0;
									}
									if (currentSpeed >= minSpeedMissedTriggerDetect)
									{
										skipIdsTimingMeasure--;
									}
									else
									{
										skipIdsTimingMeasure = 3;
									}
								}
							}
							// The frame carries the emergency flag of this pass. The buffers stay
							// locked for the consumer. Counts are then zeroed so they are not
							// reported twice.
							doEventCameraFrame(lastStripes, topLines, missedTriggers, lastTimeStamp0, emergencyError);
							for (int i = 0; i < NumberOfStripeCamerasExpected; i++)
							{
								missedTriggers[i] = 0;
							}
						}
						else
						{
							UnlockAllBuffers(lastStripes);
						}
					}
					else
					{
						// A real camera consumes a skip by dropping the whole frame. Only camera
						// 0's counter and the total are decremented.
						UnlockAllBuffers(lastStripes);
						if (!UseSimulation)
						{
							SkipStripes[0]--;
							TotalSkipStripes--;
						}
					}
				}

				// One-second pause before reporting Stopped.
				System.Threading.Thread.Sleep(1000);
				CurrentStripeCameraState = State.Stopped;
			}
			catch (Exception ex)
			{
				// Setting Exception makes the state-change methods stop accepting requests for
				// this thread. The exception is then posted to the current synchronisation context
				// for central handling.
				CurrentStripeCameraState = State.Exception;
				TubeLog.nqLog.LogException(ex);
				string threadName = System.Threading.Thread.CurrentThread.Name;
				System.Threading.SynchronizationContext.Current.Post(state => nqExceptionHandler.HandleExceptionWithID(threadName, ex, aThreadId), null);
			}
		}

		/// <summary>
		/// Same corrupted-state handling as the stripe thread.
		/// </summary>
		[System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
		private void TraversingCameraThreadMain(int aThreadId)
		{
			TubeLog.nqLog.LogInfo("New traversing camera thread with sequency ID {0} is started.", aThreadId);
			try
			{
				doEventTraversingCameraThreadInitialized();
				if (TraversingCamera != null)
				{
					desiredTraversingCameraState = State.Paused;
					while (desiredTraversingCameraState != State.Stopped)
					{
						if (desiredTraversingCameraState == State.Paused)
						{
							TraversingCamera.StopLiveVideo(0x4000);
							TraversingCamera.UnlockAllImageBuffers();
							TraversingCamera.ExitImageQueue();
							// On the very first pause the thread requests Running itself, so the
							// traversing camera starts capturing without an external command.
							if (CurrentTraversingCameraState == State.NotYetStarted)
							{
								desiredTraversingCameraState = State.Running;
							}
							CurrentTraversingCameraState = State.Paused;
							while (desiredTraversingCameraState == State.Paused)
							{
								System.Threading.Thread.Sleep(250);
							}
							if (desiredTraversingCameraState == State.Running)
							{
								TraversingCamera.InitImageQueue(0);
								TraversingCamera.CaptureVideo(0);
								CurrentTraversingCameraState = State.Running;
							}
						}

						while (desiredTraversingCameraState == State.Running)
						{
							ReadTraversingCameraImage();
						}
					}
				}
				CurrentTraversingCameraState = State.Stopped;
			}
			catch (Exception ex)
			{
				CurrentTraversingCameraState = State.Exception;
				TubeLog.nqLog.LogException(ex);
				string threadName = System.Threading.Thread.CurrentThread.Name;
				System.Threading.SynchronizationContext.Current.Post(state => nqExceptionHandler.HandleExceptionWithID(threadName, ex, aThreadId), null);
			}
			finally
			{
				doEventTraversingCameraThreadFinished();
				TraversingCameraMayBeClosed.Set();
			}
		}

		/// <summary>
		/// Reads at most one image and hands a successful one to doEventTraversingCameraFrame. In
		/// forced real-camera simulation it first waits for a trigger request and returns early if
		/// none comes, so the state loop is rechecked at least once per timeout. The buffer is
		/// unlocked after every outcome.
		/// </summary>
		private void ReadTraversingCameraImage()
		{
			bool imageExpected = true;
			if (ForceUseRealTraversingCameraDuringSimulation)
			{
				// WaitOne with false as exitContext, and a timeout in milliseconds; the real
				// camera is then triggered by software.
				if (TraversingCameraForceTrigger.WaitOne((int)Const.WaitForNextImageTraversingCameraTimeout, false))
				{
					TraversingCamera.ForceTrigger();
				}
				else
				{
					imageExpected = false;
				}
			}

			if (!imageExpected)
			{
				return;
			}

			int imageID = 0;
			IntPtr imageBuffer = IntPtr.Zero;
			int returnCode = TraversingCamera.WaitForNextImage(Const.WaitForNextImageTraversingCameraTimeout, ref imageBuffer, ref imageID);
			switch (returnCode)
			{
				case 0: // IS_SUCCESS
					// The image is only valid during this call, because its buffer is unlocked
					// right after the switch.
					doEventTraversingCameraFrame(imageBuffer);
					break;
				case 3: // capture status
				{
					CameraErrors.TraversingCamera.IS_CAP_STATUS_Errors.Total++;
					TubeLog.nqLog.LogError("uEyeThread.TraversingCameraThreadMain: WaitForNextImage returned CAPTURE_STATUS; imageID = {1}; buffer address: {2}.", 0, imageID, imageBuffer);
					nqEyeStatus.nqEyeStatusFlags status = nqEyeStatus.CaptureStatusAndLogErrors(TraversingCamera, -1, true);
					if (status == 0)
					{
						CameraErrors.TraversingCamera.IS_CAP_STATUS_Errors.NONE_Errors++;
					}
					if (status.HasFlag(nqEyeStatus.nqEyeStatusFlags.IS_CAP_STATUS_API_NO_DEST_MEM))
					{
						CameraErrors.TraversingCamera.IS_CAP_STATUS_Errors.IS_CAP_STATUS_API_NO_DEST_MEM_Errors++;
						allTraversingBuffersLocked = true;
						TubeLog.nqLog.LogInfo("Traversing Camera: Trying to unlock all buffers.");
						int lockedBuffers = TraversingCamera.UnlockAllImageBuffers();
						if (lockedBuffers == 0)
						{
							TubeLog.nqLog.LogInfo("Traversing Camera: All buffers were unlocked.");
						}
						else
						{
							TubeLog.nqLog.LogError("Traversing Camera: {1} of {2} buffers are still locked.", 0, lockedBuffers, numberOfDriverImageBuggersForTraversingCamera);
						}
					}
					if (status.HasFlag(nqEyeStatus.nqEyeStatusFlags.IS_CAP_STATUS_API_IMAGE_LOCKED))
					{
						CameraErrors.TraversingCamera.IS_CAP_STATUS_Errors.IS_CAP_STATUS_API_IMAGE_LOCKED_Errors++;
					}
					if (status.HasFlag(nqEyeStatus.nqEyeStatusFlags.IS_CAP_STATUS_DRV_OUT_OF_BUFFERS))
					{
						CameraErrors.TraversingCamera.IS_CAP_STATUS_Errors.IS_CAP_STATUS_DRV_OUT_OF_BUFFERS_Errors++;
					}
					if (status.HasFlag(nqEyeStatus.nqEyeStatusFlags.IS_CAP_STATUS_DRV_DEVICE_NOT_READY))
					{
						CameraErrors.TraversingCamera.IS_CAP_STATUS_Errors.IS_CAP_STATUS_DRV_DEVICE_NOT_READY_Errors++;
					}
					if (status.HasFlag(nqEyeStatus.nqEyeStatusFlags.IS_CAP_STATUS_USB_TRANSFER_FAILED))
					{
						CameraErrors.TraversingCamera.IS_CAP_STATUS_Errors.IS_CAP_STATUS_USB_TRANSFER_FAILED_Errors++;
					}
					if (status.HasFlag(nqEyeStatus.nqEyeStatusFlags.IS_CAP_STATUS_DEV_TIMEOUT))
					{
						CameraErrors.TraversingCamera.IS_CAP_STATUS_Errors.IS_CAP_STATUS_DEV_TIMEOUT_Errors++;
					}
					if (status.HasFlag(nqEyeStatus.nqEyeStatusFlags.IS_CAP_STATUS_ETH_BUFFER_OVERRUN))
					{
						CameraErrors.TraversingCamera.IS_CAP_STATUS_Errors.IS_CAP_STATUS_ETH_BUFFER_OVERRUN_Errors++;
					}
					if (status.HasFlag(nqEyeStatus.nqEyeStatusFlags.IS_CAP_STATUS_ETH_MISSED_IMAGES))
					{
						CameraErrors.TraversingCamera.IS_CAP_STATUS_Errors.IS_CAP_STATUS_ETH_MISSED_IMAGES_Errors++;
					}
					break;
				}
				case -1: // IS_NO_SUCCESS
					TubeLog.nqLog.LogError("Traversing Camera: WaitForNextImage returned NO_SUCCESS. (General error message.)");
					CameraErrors.TraversingCamera.IS_NO_SUCCESS_Errors++;
					break;
				case 2: // IS_IO_REQUEST_FAILED
					TubeLog.nqLog.LogError("Traversing Camera: WaitForNextImage returned IO_REQUEST_FAILED. (An IO request from the uEye driver failed.)");
					CameraErrors.TraversingCamera.IS_IO_REQUEST_FAILED_Errors++;
					break;
				case 17: // IS_CANT_COMMUNICATE_WITH_DRIVER
					TubeLog.nqLog.LogError("Traversing Camera: WaitForNextImage returned CANT_COMMUNICATE_WITH_DRIVER. (Communication with the driver failed because no driver has been loaded.)");
					CameraErrors.TraversingCamera.IS_CANT_COMMUNICATE_WITH_DRIVER_Errors++;
					break;
				case 122: // IS_TIMED_OUT
					TubeLog.nqLog.LogTraceWarning("uEyeThread.TraversingCameraThreadMain: WaitForNextImage timed out although a trigger took place.");
					CameraErrors.TraversingCamera.IS_TIMED_OUT_Errors++;
					break;
				case 125: // IS_INVALID_PARAMETER
					TubeLog.nqLog.LogError("Traversing Camera: WaitForNextImage returned INVALID_PARAMETER. (One of the submitted parameters is outside the valid range or is not supported for this sensor or is not available in this mode.)");
					CameraErrors.TraversingCamera.IS_INVALID_PARAMETER_Errors++;
					break;
				case 49: // IS_INVALID_MEMORY_POINTER
					TubeLog.nqLog.LogError("Traversing Camera: WaitForNextImage returned INVALID_MEMORY_POINTER. (Invalid pointer or invalid memory ID.)");
					CameraErrors.TraversingCamera.IS_INVALID_MEMORY_POINTER_Errors++;
					break;
				default:
					TubeLog.nqLog.LogError("uEyeThread.TraversingCameraThreadMain: WaitForNextImage returned error code: {1}.", 0, returnCode);
					CameraErrors.TraversingCamera.UNKNOWN_Errors++;
					break;
			}
			// Runs for errors too, where the buffer may still be IntPtr.Zero.
			TraversingCamera.UnlockSeqBuf(-1, imageBuffer);
		}

		/// <summary>
		/// The global trigger is disabled over I2C before capture stops, so no triggers arrive
		/// while queues are torn down. The disable result is checked unless the special-case flag
		/// is set. Image IDs and buffers are reset so the next run starts a fresh sequence. Both
		/// locked-buffer flags are cleared.
		/// </summary>
		private void PauseStripeCameras(int[] previousImageIDs, IntPtr[] lastStripes, bool prohibitConfigureGPIOForI2C = false)
		{
			HandleSendConfigureGPIOForI2C(prohibitConfigureGPIOForI2C);
			int returnCode = MasterCamera.I2C.SetGlobalTriggerDisableIO();
			if (!specialCaseDisableCheckI2CReturnCode)
			{
				CheckUEyeReturnCode(returnCode, "I2C.SetGlobalTriggerDisableIO");
			}
			for (int i = 0; i < m_uEyes.Length; i++)
			{
				returnCode = m_uEyes[i].StopLiveVideo(0x4000);
				CheckUEyeReturnCode(returnCode, "nqEye.StopLiveVideo");
				returnCode = m_uEyes[i].ExitImageQueue();
				CheckUEyeReturnCode(returnCode, "nqEye.ExitImageQueue");
				previousImageIDs[i] = 0;
				lastStripes[i] = IntPtr.Zero;
			}
			if (ChangeInspectionActiveStateAllowed)
			{
				MasterCamera.I2C.ResetInspectionActiveIO(true);
			}
			allStripeBuffersLocked = false;
			allTraversingBuffersLocked = false;
		}

		/// <summary>
		/// The reverse of a pause: queues and live capture are armed on every camera before the
		/// global trigger is re-enabled. A failed re-enable shows a message box instead of
		/// throwing, so the thread keeps running. The inspection-active output is set when
		/// inspection is enabled.
		/// </summary>
		private void ResumeStripeCameras(bool prohibitConfigureGPIOForI2C = false)
		{
			int returnCode;
			foreach (nqEye cam in m_uEyes)
			{
				returnCode = cam.InitImageQueue(0);
				CheckUEyeReturnCode(returnCode);
				returnCode = cam.CaptureVideo(0);
				CheckUEyeReturnCode(returnCode);
			}
			HandleSendConfigureGPIOForI2C(prohibitConfigureGPIOForI2C);
			returnCode = MasterCamera.I2C.ResetGlobalTriggerDisableIO();
			if (returnCode != 0)
			{
				nqExceptionBox.Show(string.Format("I2C communication problem occured!\r\nThe ResetGlobalTriggerDisableIO operation during camera start finished with code {0}.", returnCode), nqExceptionBox.nqMessageBoxButtons.OK);
			}
			if (ChangeInspectionActiveStateAllowed)
			{
				MasterCamera.I2C.SetInspectionActiveIO(true);
			}
		}

		/// <summary>
		/// Applies only to the I2C-over-camera-port type and when not prohibited. It lifts the
		/// master's Allow flag just for this call and restores the previous value, so the init-time
		/// restriction stays in force otherwise.
		/// </summary>
		private void HandleSendConfigureGPIOForI2C(bool prohibitConfigureGPIOForI2C)
		{
			if (prohibitConfigureGPIOForI2C || MasterCamera.PortType != nqEye.SerialPortType.sptI2CxCP)
			{
				return;
			}
			bool allowConfigureGPIOforI2C = MasterCamera.AllowConfigureGPIOforI2C;
			MasterCamera.AllowConfigureGPIOforI2C = true;
			MasterCamera.ConfigureGPIOforI2C();
			MasterCamera.AllowConfigureGPIOforI2C = allowConfigureGPIOforI2C;
		}

		/// <summary>
		/// Full stop and restart with GPIO reconfiguration. Used when the master times out for the
		/// first time since the last stripe.
		/// </summary>
		private void RestartStripeCameras(int[] previousImageIDs, IntPtr[] lastStripes)
		{
			PauseStripeCameras(previousImageIDs, lastStripes, false);
			ResumeStripeCameras(false);
		}

        #endregion

        #endregion

        #region AOI

        #region Master camera

        public tsCameraErrors CameraErrors = new tsCameraErrors();
        /// <summary>
        /// Volatile because the setter of EnableMissingTriggerDetection can re-arm it from another
        /// thread while the stripe thread counts it down.
        /// </summary>
        private volatile int skipIdsTimingMeasure = 3;
        /// <summary>
        /// Incremented once per master image that did not time out.
        /// </summary>
        public long TriggersSinceLastMachineStopCounter = 0;

        #endregion

        #region Stripe Cameras

        /// <summary>
        /// Null slots are skipped. Each AOI is shifted by the global offset plus that camera's
        /// offset. A 200 ms sleep follows the update.
        /// </summary>
        public void InitStripeAOIs(bool aLeftRightMirror, bool aUpDownMirror, int GD_Production_CameraSensorHeightOfStripeCameras, int GD_Production_StripeWidthPerCamera, int GD_Production_CameraStripeHeight_lines, int aGlobalStripeOffset, int[] aStripeOffsets)
		{
			if (m_uEyes != null)
			{
				for( int i = 0; i < m_uEyes.Length; ++i )
				{
					if( m_uEyes[i] != null )
						CheckUEyeReturnCode( m_uEyes[i].set_stripeAOI( aLeftRightMirror, aUpDownMirror, GD_Production_CameraSensorHeightOfStripeCameras, GD_Production_StripeWidthPerCamera, GD_Production_CameraStripeHeight_lines, ( aGlobalStripeOffset + aStripeOffsets[i] ) ) );
                }

				System.Threading.Thread.Sleep( 200 );
			}
		}
		#endregion

		/// <summary>
		/// Adds to the pending total instead of replacing it. The stripe thread later consumes
		/// these counts. Needs the arrays created by a running stripe thread.
		/// </summary>
		public void SetSkipStripes(int[] aNumberOfStripesToSkip)
		{
			for (int i = 0; i < m_uEyes.Length; i++)
			{
				SkipStripes[i] = aNumberOfStripesToSkip[i];
				TotalSkipStripes += SkipStripes[i];
			}
		}
		public void SetSimulationXOffset(int aSimulationXOffset)
		{
			if (UseSimulation)
			{
				for (int i = 0; i < m_uEyes.Length; i++)
				{
					m_uEyes[i].mEyeSim.SimulateXOffset(aSimulationXOffset);
				}
			}
		}
		public void SetEmergencyGenerateDefects(int aNumberOfEmergencyGenerateDefects)	
		{
			mEmergencyGenerateDefects = aNumberOfEmergencyGenerateDefects;
		}

		/// <summary>
		/// Writes the static field, so every instance uses the new threshold from its next
		/// detection on.
		/// </summary>
		public void SetMissedTriggerAsEmergencyError(int aNumberOfMissedTriggerAsEmergencyError)	
		{
			uEyeThreadClass.Const.MissedTriggerAsEmergencyError = aNumberOfMissedTriggerAsEmergencyError;
		}

		public static void FactoryDefaultConfiguration()
		{
			// do nothing
		}

        /// <summary>
        /// Specifies the number of encoder pulses per line length (stripe height).
        /// </summary>
        public void SetPhysicalStripeHeight(int aEncoderOffset,
			int aEncoderStripeHeightCorrected_pulses, 
			bool aLeftRightMirror, 
			bool aUpDownMirror, 
			int aCameraSensorHeightOfStripeCameras, 
			int aStripeWidthPerCamera, 
			int aCameraStripeHeight_lines, 
			int aGlobalStripeOffset, 
			int[] aStripeOffsets)
		{
			MasterCamera.I2C.SendPhysicalStripeHeight(aEncoderStripeHeightCorrected_pulses);

            InitStripeAOIs(aLeftRightMirror,
			aUpDownMirror,
			aCameraSensorHeightOfStripeCameras,
			aStripeWidthPerCamera,
			aCameraStripeHeight_lines,
			aGlobalStripeOffset,
			aStripeOffsets);

			foreach (nqEye cam in m_uEyes)
			{
				cam.SetEncoderOffset(aEncoderOffset);
			}
		}

		/// <summary>
		/// Replaces both settings objects and recomputes exposure, flash duration and delay on
		/// every camera: stripe cameras from DS, the traversing camera from EagleView. FPGA flash
		/// registers are not updated; UpdateIllumination does that.
		/// </summary>
		public void ApplyUpdatedIlluminationData(IIlluminationSettings illuminationSettingsDS, IIlluminationSettings illuminationSettingsEV)
		{
			this.illuminationSettingsDS = illuminationSettingsDS;
			this.illuminationSettingsEV = illuminationSettingsEV;

			foreach (nqEye cam in m_uEyes)
			{
				SetCameraIllumination(cam, false);
            }

			SetCameraIllumination(TraversingCamera, true);
		}

		public void SetTriggerDelayForStripeCameras(int us)
		{
			if (m_uEyes != null)
			{
				foreach (nqEye cam in m_uEyes)
				{
					if (cam != null)
					{
						cam.SetTriggerDelay(us);
                    }
				}
			}
		}

		/// <summary>
		/// Sets Master trigger mode. Valid values are: 
		/// IS_SET_TRIGGER_OFF - trigger deactivated 
		/// IS_SET_TRIGGER_HI_LO - hi to lo edge trigger 
		/// IS_SET_TRIGGER_LO_HI - lo to hi edge trigger 
		/// IS_SET_TRIGGER_SOFTWARE - software trigger 
		///</summary>
		/// <param name="trigger"></param>
		public void SetTriggerForStripeCameras(int trigger)
		{
			if (m_uEyes != null)
			{
				foreach (nqEye cam in m_uEyes)
				{
					if (cam != null)
					{
						cam.SetExternalTrigger(trigger);
						if (trigger == 0x1001) // IS_SET_TRIGGER_HI_LO
						{
							cam.SetTriggerDelay(0); // you must set the TriggerDelay to 0!!
						}
					}
				}
			}
		}

		/// <summary>
		/// Sets Traversing camera's trigger mode.        
		/// Valid values are: 
		/// cTriggerTypesOff - trigger deactivated
		/// cTriggerTypesHiLo - hi to lo edge trigger
		/// cTriggerTypesLoHi - lo to hi edge trigger
		/// cTriggerTypesSoftware - software trigger 
		/// </summary>
		/// <param name="trigger"></param>
		public void SetTriggerForTraversingCameras(int trigger)
		{
			if (TraversingCamera != null)
			{
				TraversingCamera.SetExternalTrigger(trigger);
			}
		}

		/// <summary>
		/// Per camera, the boolean picks which of the two buffers receives the colour correction
		/// and is then flipped, so successive calls alternate between the buffers.
		/// </summary>
		public void CalculateColorCorrForStripeCameras(bool[] aUseWhiteBalanceShadowBuffer, Native.ExclusiveNativeBuffer[] aWhiteBalanceBuffer, Native.ExclusiveNativeBuffer[] aWhiteBalanceShadowBuffer, int aBlueAverage, int aGreenAverage, int aRedAverage, bool aMirrorUpDown, bool aLeftRight, bool aBackingBarIsAngled, bool aGenerateDebugImages)
		{
			for (int i = 0; i < StripeCameras.Length; ++i)
			{
				if (StripeCameras[i] != null)
				{
					Native.ExclusiveNativeBuffer buffer = aUseWhiteBalanceShadowBuffer[i] ? aWhiteBalanceBuffer[i] : aWhiteBalanceShadowBuffer[i];
					StripeCameras[i].CalculateColorCorr(buffer, aBlueAverage, aGreenAverage, aRedAverage, aMirrorUpDown, aLeftRight, aBackingBarIsAngled, aGenerateDebugImages);
					aUseWhiteBalanceShadowBuffer[i] = !aUseWhiteBalanceShadowBuffer[i];
				}
			}
		}

		public void CalculateSkewCorr()
		{
		}

		/// <summary>
		/// cameraID is the 1-based TubeScan ID, so ID 1 addresses the master. Missing cameras are
		/// ignored silently.
		/// </summary>
		public void SetGamma(int cameraID, int value)
		{
			if ((m_uEyes != null) && (m_uEyes[cameraID - 1] != null))
			{
				m_uEyes[cameraID - 1].SetGamma(value);
            }
		}

		public void SetColorSaturation(int cameraID, int ChromU, int ChromV)
		{
			if ((m_uEyes != null) && (m_uEyes[cameraID - 1] != null))
			{
				m_uEyes[cameraID - 1].SetSaturation(ChromU, ChromV);
			}
		}

		public void SetMasterGain(int cameraID, int masterGain, int redGainFactor = -1, int greenGainFactor = -1, int blueGainFactor = -1)
		{
			if ((m_uEyes != null) && (m_uEyes[cameraID - 1] != null))
			{
				m_uEyes[cameraID - 1].SetHardwareGain(masterGain, redGainFactor, greenGainFactor, blueGainFactor);
			}
		}

		public void SetGainBoost(int cameraID, bool gainBoost)
		{
			if ((m_uEyes != null) && (m_uEyes[cameraID - 1] != null))
			{
				m_uEyes[cameraID - 1].SetGainBoost(gainBoost);
			}
		}

		public void SetLeftRightMirrorForStripeCameras(bool activate)
		{
			if (m_uEyes != null)
			{
				foreach (nqEye cam in m_uEyes)
				{
					if (cam != null)
					{
						cam.set_LeftRightMirror(activate);
					}
				}
			}
		}

		public void SetLeftRightMirrorForTraversingCameras(bool activate)
		{
			if (TraversingCamera != null)
			{
				TraversingCamera.set_LeftRightMirror(activate);
			}
		}

		public void SetUpDownMirrorForStripeCameras(bool activate)
		{
			if (m_uEyes != null)
			{
				foreach (nqEye cam in m_uEyes)
				{
					if (cam != null)
					{
						cam.set_UpDownMirror(activate);
					}
				}
			}
		}

		public void SetUpDownMirrorForTraversingCameras(bool activate)
		{
			if (TraversingCamera != null)
			{
				TraversingCamera.set_UpDownMirror(activate);
			}
		}

		/// <summary>
		/// 1-based ID. False when cameras are not set up or the slot is empty.
		/// </summary>
		public bool IsOpen(int cameraID)
		{
			return ((m_uEyes != null) && (m_uEyes[cameraID - 1] != null) && m_uEyes[cameraID - 1].IsOpen());
		}

		public uEye.SENSORINFO GetSensorInfo(int cameraID)
		{
			if ((m_uEyes != null) && (m_uEyes[cameraID - 1] != null))
			{
				m_uEyes[cameraID - 1].GetSensorInfo();
			}
			return m_uEyes[cameraID - 1].sensorInfo;
		}

		/// <summary>
		/// Returns a default-initialised structure when the camera is not available.
		/// </summary>
		public uEye.CAMINFO GetCameraInfo(int cameraID)
		{
			uEye.CAMINFO cameraInfo = new uEye.CAMINFO();
			if ((m_uEyes != null) && (m_uEyes[cameraID - 1] != null))
			{
				m_uEyes[cameraID - 1].GetCameraInfo(ref cameraInfo);
			}
			return cameraInfo;
		}

		#endregion

		#region Resource code

		public static void CheckUEyeReturnCode(int uEyeReturnCode)
		{
		}

		/// <summary>
		/// Turns any driver code other than success into a CameraOperationException carrying the
		/// code and the failed call's name. Configuration steps that use it abort initialisation at
		/// the first failure.
		/// </summary>
		public static void CheckUEyeReturnCode(int uEyeReturnCode, string message)
		{
			if (uEyeReturnCode != 0) // 0: IS_SUCCESS
			{
                throw new CameraOperationException(uEyeReturnCode, message);
            }
		}

		#endregion

		#region I2C

		/// <summary>
		/// If set, the I2C return code of disabling the global trigger is not checked when the stripe cameras are paused.
		/// </summary>
		public bool SpecialCaseDisableCheckI2CReturnCode
		{
			set
			{
				specialCaseDisableCheckI2CReturnCode = value;
			}
			get
			{
				return specialCaseDisableCheckI2CReturnCode;
			}
		}
        #endregion // I2C

        #region Locked buffers indicators
        /// <summary>
        /// Indicates if at least one Stripe-Camera is unable to get an empty image buffer.
        /// </summary>
        public bool AllStripeBuffersLocked
        {
            get { return this.allStripeBuffersLocked; }
        }


        /// <summary>
        /// Indicates whether the Traversing-Camera is unable to get an empty image buffer.
        /// </summary>
        public bool AllTraversingBuffersLocked
        {
            get { return this.allTraversingBuffersLocked; }
        }
        #endregion // Locked buffers indicators
    }
}

using System.Threading;

namespace TubeHardware.StepperMotor
{
	/// <summary>
	/// Progress of a drive: the position in mm, whether the drive has ended, and the try it
	/// belongs to (1 for the first).
	/// </summary>
	public delegate void ActualisationToken(double aPositionInMm, bool finishedDrive, int currentTryCounter);

	/// <summary>
	/// Outcome of a calibration: the positions (in steps) where the motor stalled at each end of
	/// the travel, and whether both ends were found.
	/// </summary>
	public class StallDetectionResult
	{
		public bool IsOk;
		public int stallMaxPositionFound;
		public int stallMinPositionFound;
	}

	/// <summary>
	/// The stepper motor that moves the traversing camera across the web.
	/// </summary>
	public interface nqIStepperMotor
	{
		nqEye CameraProvidingI2C { get; set; }
		double ResolutionInMM { get; set; }
		short FullDistanceInSteps { get; set; }

		void Initialize();
		void Uninitialize();
		void SetMotorMovementParams(bool reverse, byte currents, byte velocities, byte shape, byte acceleration);
		void SetStallDetectionParams(bool reverse, byte currents, byte velocities, byte acceleration, byte thresholds, byte shape);
		short GetActualPositionInSteps();

		/// <summary>
		/// Drives to the position (in steps, kept inside the travel) and reports progress until
		/// the position is reached, the motor stops, or the token is cancelled. True when reached.
		/// </summary>
		bool SetTargetPositionInSteps(int currentTryCounter, double aTargetPositionInSteps, CancellationToken cancellationToken, ActualisationToken actualisation);

		/// <summary>
		/// Finds both ends of the travel by driving into them, up to maxTries times, and makes the
		/// lower end position 0.
		/// </summary>
		StallDetectionResult WaitForCalibrate(int maxTries, ActualisationToken actualisation);
	}
}

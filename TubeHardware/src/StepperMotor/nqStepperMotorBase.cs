using System;
using System.Threading;

namespace TubeHardware.StepperMotor
{
	/// <summary>
	/// Drive and calibration logic shared by the motor on the camera's I2C bus and the simulated
	/// one: a drive sets the target and polls the motor's status until it stands still.
	/// </summary>
	public abstract class nqStepperMotorBase : nqIStepperMotor
	{
		protected const int PollInterval_ms = 20;

		public nqEye CameraProvidingI2C { get; set; }
		public double ResolutionInMM { get; set; }
		public short FullDistanceInSteps { get; set; }

		/// <summary>
		/// Distance in steps that ordinary drives keep from both ends of the travel.
		/// </summary>
		protected virtual int SafetyDistanceInSteps
		{
			get { return 0; }
		}

		public abstract void Initialize();
		public abstract void Uninitialize();
		public abstract void SetMotorMovementParams(bool reverse, byte currents, byte velocities, byte shape, byte acceleration);
		public abstract void SetStallDetectionParams(bool reverse, byte currents, byte velocities, byte acceleration, byte thresholds, byte shape);

		/// <summary>Starts a drive to the target; with stallSearch the stall parameters apply.</summary>
		protected abstract void StartDrive(short aTargetInSteps, bool stallSearch);
		protected abstract void ReadStatus(out short positionInSteps, out bool moving, out bool stalled);
		protected abstract void SetActualPositionToZero();

		public short GetActualPositionInSteps()
		{
			ReadStatus(out short position, out bool moving, out bool stalled);
			return position;
		}

		public bool SetTargetPositionInSteps(int currentTryCounter, double aTargetPositionInSteps, CancellationToken cancellationToken, ActualisationToken actualisation)
		{
			double lowest = SafetyDistanceInSteps;
			double highest = FullDistanceInSteps - SafetyDistanceInSteps;
			short target = (short)Math.Round(Math.Max(lowest, Math.Min(highest, aTargetPositionInSteps)));
			short position = Drive(target, false, currentTryCounter, cancellationToken, actualisation, out bool stalled);
			return position == target;
		}

		public StallDetectionResult WaitForCalibrate(int maxTries, ActualisationToken actualisation)
		{
			StallDetectionResult result = new StallDetectionResult();
			// Both searches aim beyond the travel, so only a stall ends them before the target.
			short beyondMax = (short)Math.Min(short.MaxValue, 2 * FullDistanceInSteps);
			short beyondMin = (short)(-beyondMax);
			for (int tryCounter = 1; tryCounter <= maxTries && !result.IsOk; tryCounter++)
			{
				short maxPosition = Drive(beyondMax, true, tryCounter, CancellationToken.None, actualisation, out bool maxFound);
				short minPosition = Drive(beyondMin, true, tryCounter, CancellationToken.None, actualisation, out bool minFound);
				result.stallMaxPositionFound = maxFound ? maxPosition : 0;
				result.stallMinPositionFound = minFound ? minPosition : 0;
				result.IsOk = maxFound && minFound;
				if (result.IsOk)
				{
					SetActualPositionToZero();
				}
			}
			return result;
		}

		private short Drive(short target, bool stallSearch, int tryCounter, CancellationToken cancellationToken, ActualisationToken actualisation, out bool stalled)
		{
			StartDrive(target, stallSearch);
			short position;
			bool moving;
			do
			{
				Thread.Sleep(PollInterval_ms);
				ReadStatus(out position, out moving, out stalled);
				if (actualisation != null)
				{
					actualisation(position * ResolutionInMM, !moving, tryCounter);
				}
			}
			while (moving && !cancellationToken.IsCancellationRequested);
			return position;
		}
	}
}

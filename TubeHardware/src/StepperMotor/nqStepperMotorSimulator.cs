using System;

namespace TubeHardware.StepperMotor
{
	/// <summary>
	/// A motor without hardware for the traversing camera's simulation: it moves StepsPerPoll
	/// steps towards the target each time its status is read and stalls at the ends of the travel
	/// (0 and FullDistanceInSteps).
	/// </summary>
	public class nqStepperMotorSimulator : nqStepperMotorBase
	{
		public const int StepsPerPoll = 50;

		private readonly object motorLock = new object();
		private int position;
		private int target;
		private bool stalled;

		public override void Initialize()
		{
		}

		public override void Uninitialize()
		{
		}

		public override void SetMotorMovementParams(bool reverse, byte currents, byte velocities, byte shape, byte acceleration)
		{
		}

		public override void SetStallDetectionParams(bool reverse, byte currents, byte velocities, byte acceleration, byte thresholds, byte shape)
		{
		}

		protected override void StartDrive(short aTargetInSteps, bool stallSearch)
		{
			lock (motorLock)
			{
				target = aTargetInSteps;
				stalled = false;
			}
		}

		protected override void ReadStatus(out short positionInSteps, out bool moving, out bool isStalled)
		{
			lock (motorLock)
			{
				if (!stalled && position != target)
				{
					int next = position + Math.Sign(target - position) * Math.Min(StepsPerPoll, Math.Abs(target - position));
					if (next < 0 || next > FullDistanceInSteps)
					{
						next = Math.Max(0, Math.Min(FullDistanceInSteps, next));
						stalled = true;
					}
					position = next;
				}
				positionInSteps = (short)position;
				moving = !stalled && position != target;
				isStalled = stalled;
			}
		}

		protected override void SetActualPositionToZero()
		{
			lock (motorLock)
			{
				position = 0;
				target = 0;
			}
		}
	}
}

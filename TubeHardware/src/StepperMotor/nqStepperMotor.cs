using TubeContracts.Configuration;

namespace TubeHardware.StepperMotor
{
	/// <summary>
	/// The motor driver on the I2C bus of the traversing camera (CameraProvidingI2C), device
	/// MotorAddress, with 8-bit registers:
	/// <list type="bullet">
	/// <item>MovementRegister (+1 for reverse): currents, velocities, shape, acceleration;</item>
	/// <item>StallRegister (+1 for reverse): currents, velocities, acceleration, thresholds, shape;</item>
	/// <item>TargetRegister: target position in steps, 2 bytes high byte first, signed;</item>
	/// <item>StatusRegister (read): actual position (2 bytes) and a flag byte (StatusMoving, StatusStalled);</item>
	/// <item>CommandRegister: one of the Command* bytes.</item>
	/// </list>
	/// </summary>
	public class nqStepperMotor : nqStepperMotorBase
	{
		public const byte MotorAddress = 0x60;
		public const int MovementRegister = 0x01;
		public const int StallRegister = 0x03;
		public const int TargetRegister = 0x10;
		public const int StatusRegister = 0x11;
		public const int CommandRegister = 0x20;

		public const byte CommandDisable = 0x00;
		public const byte CommandEnable = 0x01;
		public const byte CommandResetPosition = 0x02;
		/// <summary>The next drive uses the stall parameters and ends at a stall.</summary>
		public const byte CommandStallSearch = 0x03;

		public const byte StatusMoving = 0x01;
		public const byte StatusStalled = 0x02;

		private readonly IStepperMotorConfiguration settings;

		public nqStepperMotor(IStepperMotorConfiguration aSettings)
		{
			settings = aSettings;
		}

		protected override int SafetyDistanceInSteps
		{
			get { return settings == null ? 0 : settings.SafetyDistanceFromLimitsInSteps; }
		}

		public override void Initialize()
		{
			Send(CommandRegister, CommandEnable);
		}

		public override void Uninitialize()
		{
			Send(CommandRegister, CommandDisable);
		}

		public override void SetMotorMovementParams(bool reverse, byte currents, byte velocities, byte shape, byte acceleration)
		{
			Send(MovementRegister + (reverse ? 1 : 0), currents, velocities, shape, acceleration);
		}

		public override void SetStallDetectionParams(bool reverse, byte currents, byte velocities, byte acceleration, byte thresholds, byte shape)
		{
			Send(StallRegister + (reverse ? 1 : 0), currents, velocities, acceleration, thresholds, shape);
		}

		protected override void StartDrive(short aTargetInSteps, bool stallSearch)
		{
			if (stallSearch)
			{
				Send(CommandRegister, CommandStallSearch);
			}
			Send(TargetRegister, (byte)(aTargetInSteps >> 8), (byte)aTargetInSteps);
		}

		protected override void ReadStatus(out short positionInSteps, out bool moving, out bool stalled)
		{
			byte[] status = new byte[3];
			int returnCode = CameraProvidingI2C.ReadI2C(MotorAddress, StatusRegister, ref status);
			nqEye.CheckUEyeReturnCode(returnCode, "Reading the stepper motor status failed.");
			positionInSteps = (short)(status[0] << 8 | status[1]);
			moving = (status[2] & StatusMoving) != 0;
			stalled = (status[2] & StatusStalled) != 0;
		}

		protected override void SetActualPositionToZero()
		{
			Send(CommandRegister, CommandResetPosition);
		}

		private void Send(int register, params byte[] data)
		{
			// Over I2C 0 means done; over the UART bridge the controller answers I2C_OK.
			int returnCode = CameraProvidingI2C.WriteOverSerialBus(nqEye.SerialPortType.sptAuto, MotorAddress, register, true, data);
			if (returnCode != nqEye.I2C_OK)
			{
				nqEye.CheckUEyeReturnCode(returnCode, "Writing to the stepper motor failed.");
			}
		}
	}
}

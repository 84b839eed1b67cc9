namespace TubeHardware.StepperMotor.Parameters
{
	/// <summary>
	/// Settings of the traversing camera's stepper motor: travel, resolution, and the driver's
	/// movement and stall detection parameters for each direction.
	/// </summary>
	public interface nqIStepperMotorParameters
	{
		double TraverseResolution_mm { get; }
		short MaxPositionX { get; }
		nqIStallDetectionParameters StallParameters { get; }
		nqIMotorMovementParameters MotorParameters { get; }
	}

	/// <summary>
	/// Driver values for normal moves; each fits a nibble except the acceleration shape bit.
	/// </summary>
	public interface nqIMotorMovementParameters
	{
		int Irun_Forward { get; }
		int Ihold_Forward { get; }
		int Vmax_Forward { get; }
		int Vmin_Forward { get; }
		int Acc_Forward { get; }
		int AccShape_Forward { get; }
		int Irun_Reverse { get; }
		int Ihold_Reverse { get; }
		int Vmax_Reverse { get; }
		int Vmin_Reverse { get; }
		int Acc_Reverse { get; }
		int AccShape_Reverse { get; }
	}

	/// <summary>
	/// Driver values for the moves that look for the ends of the travel by stall detection.
	/// </summary>
	public interface nqIStallDetectionParameters : nqIMotorMovementParameters
	{
		int AbsThr_Forward { get; }
		int DelThr_Forward { get; }
		int FS2StallEN_Forward { get; }
		int AbsThr_Reverse { get; }
		int DelThr_Reverse { get; }
		int FS2StallEN_Reverse { get; }
	}
}

namespace TubeHardware
{
	/// <summary>
	/// What the traversing camera's controller currently holds (special modes, distance between
	/// images and trigger offset, in encoder pulses and millimetres), as the program's main window
	/// hands it to the windows that show it.
	/// </summary>
	public interface nqIHardwareInfo
	{
		ushort CurrentSpecialModes { get; }
		double CurrentDistanceBetweenImages_mm { get; }
		double CurrentCurrentTriggerOffset_mm { get; }
		ushort CurrentDistanceBetweenImages_EncoderPulses { get; }
		ushort CurrentTriggerOffset_EncoderPulses { get; }
		bool IsHardwareFullResolutionMode { get; }
	}
}

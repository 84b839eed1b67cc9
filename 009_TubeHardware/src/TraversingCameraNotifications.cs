namespace TubeHardware
{
	/// <summary>
	/// What happens to the trigger offset when a new distance between images is sent: only
	/// tocResetToZero and tocSetToMaxValue change it; the other values name why the distance was
	/// sent and leave the offset as it is.
	/// </summary>
	public enum ResetTriggerOffsetControl
	{
		tocResetToZero,
		tocSetToMaxValue,
		Reset,
		OnlyCylinderOffsetChanged,
		LengthOffsetChanged,
		AlwaysTransmitIfGreaterThanZero,
	}

	public delegate void NotifyUpdateSpecialModesHandler(bool fullResolution, ushort currentDistanceBetweenImages_EncoderPulses);
	public delegate void NotifyUpdateDistanceBetweenImagesHandler(bool fullResolution, int encoderPulses, ResetTriggerOffsetControl resetTriggerOffsetControl);
	public delegate void NotifyUpdateTriggerOffsetHandler(bool fullResolution, int encoderPulses);
}

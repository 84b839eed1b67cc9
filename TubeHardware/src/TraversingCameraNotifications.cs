namespace TubeHardware
{
	/// <summary>
	/// What happens to the trigger offset when a new distance between images is sent: only
	/// tocResetToZero (also named Reset) and tocSetToMaxValue change it; the other values name why
	/// the distance was sent and leave the offset as it is.
	/// </summary>
	public enum ResetTriggerOffsetControl
	{
		tocResetToZero = 0,
		tocSetToMaxValue = 1,
		Reset = tocResetToZero,
		OnlyCylinderOffsetChanged = 2,
		LengthOffsetChanged = 3,
		AlwaysTransmitIfGreaterThanZero = 4,
	}

	public delegate void NotifyUpdateSpecialModesHandler(bool fullResolution, ushort currentDistanceBetweenImages_EncoderPulses);
	public delegate void NotifyUpdateDistanceBetweenImagesHandler(bool fullResolution, int encoderPulses, ResetTriggerOffsetControl resetTriggerOffsetControl);
	public delegate void NotifyUpdateTriggerOffsetHandler(bool fullResolution, int encoderPulses);
}

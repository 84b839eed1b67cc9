namespace TubeSystem.Statistic
{
	/// <summary>
	/// Error counters of the camera thread, for the stripe cameras and the traversing camera.
	/// </summary>
	public class tsCameraErrors
	{
		public readonly tsCameraErrorCounters StripeCameras = new tsCameraErrorCounters();
		public readonly tsCameraErrorCounters TraversingCamera = new tsCameraErrorCounters();
	}

	/// <summary>
	/// One counter per return code of the wait for the next image, and the missed triggers.
	/// </summary>
	public class tsCameraErrorCounters
	{
		public long IS_NO_SUCCESS_Errors;
		public long IS_IO_REQUEST_FAILED_Errors;
		public long IS_CANT_COMMUNICATE_WITH_DRIVER_Errors;
		public long IS_TIMED_OUT_Errors;
		public long IS_INVALID_PARAMETER_Errors;
		public long IS_INVALID_MEMORY_POINTER_Errors;
		public long UNKNOWN_Errors;
		public long TIMING_Errors;
		public readonly tsCaptureStatusErrors IS_CAP_STATUS_Errors = new tsCaptureStatusErrors();

		/// <summary>
		/// The errors not shown on their own (all but the lost USB transfers, device time-outs and
		/// missing destination memories of the capture status).
		/// </summary>
		public long OtherErrors
		{
			get
			{
				tsCaptureStatusErrors c = IS_CAP_STATUS_Errors;
				return IS_NO_SUCCESS_Errors + IS_IO_REQUEST_FAILED_Errors + IS_CANT_COMMUNICATE_WITH_DRIVER_Errors + IS_TIMED_OUT_Errors
					+ IS_INVALID_PARAMETER_Errors + IS_INVALID_MEMORY_POINTER_Errors + UNKNOWN_Errors + TIMING_Errors
					+ c.Total - c.IS_CAP_STATUS_USB_TRANSFER_FAILED_Errors - c.IS_CAP_STATUS_DEV_TIMEOUT_Errors - c.IS_CAP_STATUS_API_NO_DEST_MEM_Errors;
			}
		}

		public bool ErrorOccured
		{
			get
			{
				tsCaptureStatusErrors c = IS_CAP_STATUS_Errors;
				return OtherErrors + c.IS_CAP_STATUS_USB_TRANSFER_FAILED_Errors + c.IS_CAP_STATUS_DEV_TIMEOUT_Errors + c.IS_CAP_STATUS_API_NO_DEST_MEM_Errors > 0;
			}
		}
	}

	/// <summary>
	/// Capture status reports in total and by the reason the camera gave.
	/// </summary>
	public class tsCaptureStatusErrors
	{
		public long Total;
		public long NONE_Errors;
		public long IS_CAP_STATUS_API_NO_DEST_MEM_Errors;
		public long IS_CAP_STATUS_API_IMAGE_LOCKED_Errors;
		public long IS_CAP_STATUS_DRV_OUT_OF_BUFFERS_Errors;
		public long IS_CAP_STATUS_DRV_DEVICE_NOT_READY_Errors;
		public long IS_CAP_STATUS_USB_TRANSFER_FAILED_Errors;
		public long IS_CAP_STATUS_DEV_TIMEOUT_Errors;
		public long IS_CAP_STATUS_ETH_BUFFER_OVERRUN_Errors;
		public long IS_CAP_STATUS_ETH_MISSED_IMAGES_Errors;
	}
}

/*
 * Reads a camera's driver capture-status counters and turns every non-zero counter into a flag,
 * logging each count. The array overload only selects cameras[cameraIndex] and forwards to the
 * single-camera overload. The counters are copied out through an unmanaged buffer, which is freed
 * whether or not the read succeeds. With reset, the driver counters are cleared after logging, so
 * the next report counts only new events.
 */
using System;
using System.Runtime.InteropServices;
using TubeLog;

namespace TubeHardware
{
	/// <summary>
	/// Reads why a camera reported a capture status instead of an image: the driver's capture
	/// status counters, turned into flags and logged.
	/// </summary>
	public static class nqEyeStatus
	{
		[Flags]
		public enum nqEyeStatusFlags
		{
			IS_CAP_STATUS_API_NO_DEST_MEM = 0x01,
			IS_CAP_STATUS_API_IMAGE_LOCKED = 0x02,
			IS_CAP_STATUS_DRV_OUT_OF_BUFFERS = 0x04,
			IS_CAP_STATUS_DRV_DEVICE_NOT_READY = 0x08,
			IS_CAP_STATUS_USB_TRANSFER_FAILED = 0x10,
			IS_CAP_STATUS_DEV_TIMEOUT = 0x20,
			IS_CAP_STATUS_ETH_BUFFER_OVERRUN = 0x40,
			IS_CAP_STATUS_ETH_MISSED_IMAGES = 0x80,
		}

		/// <summary>
		/// Each pair links a driver index into adwCapStatusCnt_Detail with its flag. The order only
		/// decides the order of the log lines.
		/// </summary>
		private static readonly Tuple<int, nqEyeStatusFlags>[] detailFlags =
		{
			Tuple.Create(uEye.IS_CAP_STATUS_API_NO_DEST_MEM, nqEyeStatusFlags.IS_CAP_STATUS_API_NO_DEST_MEM),
			Tuple.Create(uEye.IS_CAP_STATUS_API_IMAGE_LOCKED, nqEyeStatusFlags.IS_CAP_STATUS_API_IMAGE_LOCKED),
			Tuple.Create(uEye.IS_CAP_STATUS_DRV_OUT_OF_BUFFERS, nqEyeStatusFlags.IS_CAP_STATUS_DRV_OUT_OF_BUFFERS),
			Tuple.Create(uEye.IS_CAP_STATUS_DRV_DEVICE_NOT_READY, nqEyeStatusFlags.IS_CAP_STATUS_DRV_DEVICE_NOT_READY),
			Tuple.Create(uEye.IS_CAP_STATUS_USB_TRANSFER_FAILED, nqEyeStatusFlags.IS_CAP_STATUS_USB_TRANSFER_FAILED),
			Tuple.Create(uEye.IS_CAP_STATUS_DEV_TIMEOUT, nqEyeStatusFlags.IS_CAP_STATUS_DEV_TIMEOUT),
			Tuple.Create(uEye.IS_CAP_STATUS_ETH_BUFFER_OVERRUN, nqEyeStatusFlags.IS_CAP_STATUS_ETH_BUFFER_OVERRUN),
			Tuple.Create(uEye.IS_CAP_STATUS_ETH_MISSED_IMAGES, nqEyeStatusFlags.IS_CAP_STATUS_ETH_MISSED_IMAGES),
		};

		public static nqEyeStatusFlags CaptureStatusAndLogErrors(nqEye[] cameras, int cameraIndex, bool reset)
		{
			return CaptureStatusAndLogErrors(cameras[cameraIndex], cameraIndex, reset);
		}

		/// <summary>
		/// Gives a flag for every reason the camera counted since the last reset, logs each count,
		/// and with reset clears the counters. cameraIndex only names the camera in the log (-1
		/// for the traversing camera).
		/// </summary>
		public static nqEyeStatusFlags CaptureStatusAndLogErrors(nqEye camera, int cameraIndex, bool reset)
		{
			uEye.UEYE_CAPTURE_STATUS_INFO info = new uEye.UEYE_CAPTURE_STATUS_INFO();
			int size = Marshal.SizeOf(typeof(uEye.UEYE_CAPTURE_STATUS_INFO));
			IntPtr pInfo = Marshal.AllocHGlobal(size);
			nqEyeStatusFlags flags = 0;
			try
			{
				int returnCode = camera.CaptureStatus(uEye.IS_CAPTURE_STATUS_INFO_CMD_GET, pInfo, (uint)size);
				// On a failed read, no flags are returned and the counters are not reset.
				if (returnCode != uEye.IS_SUCCESS)
				{
					nqLog.LogError("Camera {0}: reading the capture status failed with return code {1}.", cameraIndex, returnCode);
					return flags;
				}
				info = (uEye.UEYE_CAPTURE_STATUS_INFO)Marshal.PtrToStructure(pInfo, typeof(uEye.UEYE_CAPTURE_STATUS_INFO));
			}
			finally
			{
				Marshal.FreeHGlobal(pInfo);
			}

			// The total is logged after every successful read, even when it is zero.
			nqLog.LogError("Camera {0}: {1} capture status reports in total.", cameraIndex, info.dwCapStatusCnt_Total);
			foreach (Tuple<int, nqEyeStatusFlags> detail in detailFlags)
			{
				uint count = info.adwCapStatusCnt_Detail[detail.Item1];
				if (count > 0)
				{
					// Counts add up as flags. For example, 2 out-of-buffer reports and 1 device
					// timeout give 0x04 | 0x20 = 0x24.
					flags |= detail.Item2;
					nqLog.LogError("Camera {0}: {1} reported {2} times.", cameraIndex, detail.Item2, count);
				}
			}

			if (reset)
			{
				// The reset passes no buffer, and its return code is not checked.
				camera.CaptureStatus(uEye.IS_CAPTURE_STATUS_INFO_CMD_RESET, IntPtr.Zero, 0);
			}
			return flags;
		}
	}
}

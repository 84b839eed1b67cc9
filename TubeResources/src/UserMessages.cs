using System.Resources;

namespace TubeResources
{
	/// <summary>
	/// Texts shown to the user, kept in UserMessages.resx.
	/// </summary>
	public static class UserMessages
	{
		private static readonly ResourceManager resources = new ResourceManager("TubeResources.UserMessages", typeof(UserMessages).Assembly);

		public static string CAMERA_RETURNED_ERROR_CODE { get { return resources.GetString("CAMERA_RETURNED_ERROR_CODE"); } }
		public static string TRAVERSE_CALIBRATION_IN_PROGRESS { get { return resources.GetString("TRAVERSE_CALIBRATION_IN_PROGRESS"); } }
		public static string TRAVERSE_CALIBRATION_TITLE { get { return resources.GetString("TRAVERSE_CALIBRATION_TITLE"); } }
		public static string STALL_DETECTION_ERROR { get { return resources.GetString("STALL_DETECTION_ERROR"); } }
	}
}

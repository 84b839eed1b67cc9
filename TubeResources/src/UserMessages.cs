/*
 * Reads the texts shown to the user from the embedded TubeResources.UserMessages resources,
 * fetching each one anew on every property access. The culture used is the one set through
 * Culture, or the current thread's UI culture while none is set. ResourceManager falls back
 * through parent cultures to the neutral resources when a translation lacks a text, and gives null
 * for a name found in none of them.
 */
using System.Globalization;
using System.Resources;

namespace TubeResources
{
	/// <summary>
	/// Texts shown to the user, kept in UserMessages.resx (and its translations, where there are).
	/// </summary>
	public static class UserMessages
	{
		/// <summary>
		/// The base name must match the embedded resource's full name, or the first lookup throws
		/// MissingManifestResourceException.
		/// </summary>
		private static readonly ResourceManager resources = new ResourceManager("TubeResources.UserMessages", typeof(UserMessages).Assembly);
		/// <summary>
		/// Null means each calling thread's UI culture is used; once set, the one value serves
		/// every thread.
		/// </summary>
		private static CultureInfo culture;

		/// <summary>The language of the texts; the thread's UI language until the program sets one.</summary>
		public static CultureInfo Culture
		{
			// This is read at each lookup, so without a set culture a text follows the UI culture
			// of the thread asking for it.
			get { return culture ?? CultureInfo.CurrentUICulture; }
			// Setting null returns to following the thread's UI culture.
			set { culture = value; }
		}

		private static string Get(string name)
		{
			return resources.GetString(name, Culture);
		}

		/// <summary>
		/// Each property name is also its resource key, so renaming one means renaming the entry in
		/// the resx files too.
		/// </summary>
		public static string CAMERA_RETURNED_ERROR_CODE { get { return Get("CAMERA_RETURNED_ERROR_CODE"); } }
		public static string TRAVERSE_CALIBRATION_IN_PROGRESS { get { return Get("TRAVERSE_CALIBRATION_IN_PROGRESS"); } }
		public static string TRAVERSE_CALIBRATION_TITLE { get { return Get("TRAVERSE_CALIBRATION_TITLE"); } }
		public static string STALL_DETECTION_ERROR { get { return Get("STALL_DETECTION_ERROR"); } }
		public static string CAMERA_NOT_INITIALIZED_SHORT { get { return Get("CAMERA_NOT_INITIALIZED_SHORT"); } }
		public static string CAMERA_READY { get { return Get("CAMERA_READY"); } }
		/// <summary>
		/// nqPdfReportCreator uses this as a counter line and as the caption of its per-lane row.
		/// </summary>
		public static string DEFECTIVE_LABELS { get { return Get("DEFECTIVE_LABELS"); } }
		public static string DEFECTIVE_LENGTH { get { return Get("DEFECTIVE_LENGTH"); } }
		public static string DEFECTIVE_REPEATS { get { return Get("DEFECTIVE_REPEATS"); } }
		public static string EDIT { get { return Get("EDIT"); } }
		public static string GOOD_LABELS { get { return Get("GOOD_LABELS"); } }
		public static string GOOD_LENGTH { get { return Get("GOOD_LENGTH"); } }
		public static string GOOD_REPEATS { get { return Get("GOOD_REPEATS"); } }
		public static string INCORRECT_CODE_ACCESS_DENIED { get { return Get("INCORRECT_CODE_ACCESS_DENIED"); } }
		public static string JOB_LOAD_IN_PROGRESS { get { return Get("JOB_LOAD_IN_PROGRESS"); } }
		public static string JOB_LOAD_TITLE { get { return Get("JOB_LOAD_TITLE"); } }
		public static string NET_LABELS { get { return Get("NET_LABELS"); } }
		public static string NET_LENGTH { get { return Get("NET_LENGTH"); } }
		public static string NET_RAPPORTS { get { return Get("NET_RAPPORTS"); } }
		public static string NOTHING_TO_INSPECT { get { return Get("NOTHING_TO_INSPECT"); } }
		public static string NO_JOB { get { return Get("NO_JOB"); } }
		public static string NO_JOB_NO_PRODUCTION { get { return Get("NO_JOB_NO_PRODUCTION"); } }
		public static string NO_VALID_LICENSE_FOUND { get { return Get("NO_VALID_LICENSE_FOUND"); } }
		/// <summary>Format text; {0} is the roll counter.</summary>
		public static string PRODUCTION_OF_ROLL { get { return Get("PRODUCTION_OF_ROLL"); } }
		public static string QUESTION_PRESERVE_OLD_ROLLS { get { return Get("QUESTION_PRESERVE_OLD_ROLLS"); } }
		public static string REPEATS_ON_CYLINDER { get { return Get("REPEATS_ON_CYLINDER"); } }
		public static string REPEAT_LENGTH { get { return Get("REPEAT_LENGTH"); } }
		public static string SINGLE_IMAGE { get { return Get("SINGLE_IMAGE"); } }
		public static string SPEED_FT_MIN { get { return Get("SPEED_FT_MIN"); } }
		public static string SPEED_M_MIN { get { return Get("SPEED_M_MIN"); } }
		public static string SYSTEM_RUNNING_NO_SYNC { get { return Get("SYSTEM_RUNNING_NO_SYNC"); } }
		public static string SYSTEM_RUNNING_SYNC_OK { get { return Get("SYSTEM_RUNNING_SYNC_OK"); } }
		public static string SYSTEM_STOPPED { get { return Get("SYSTEM_STOPPED"); } }
		public static string SYSTEM_UPGRADE_REQUIRED { get { return Get("SYSTEM_UPGRADE_REQUIRED"); } }
		public static string THE_SYSTEM_TIME_IS_INVALID { get { return Get("THE_SYSTEM_TIME_IS_INVALID"); } }
		public static string TOTAL_LABELS { get { return Get("TOTAL_LABELS"); } }
		public static string TOTAL_LENGTH { get { return Get("TOTAL_LENGTH"); } }
		/// <summary>
		/// The report's counter lines use this and the other TOTAL, DEFECTIVE and GOOD texts, drawn
		/// in WinAnsi, so their translations must stay within that encoding.
		/// </summary>
		public static string TOTAL_REPEATS { get { return Get("TOTAL_REPEATS"); } }
		public static string WARNING_PRODUCTION_STATE_OFF { get { return Get("WARNING_PRODUCTION_STATE_OFF"); } }
		public static string WRONG_NUMBER_OF_CAMERAS { get { return Get("WRONG_NUMBER_OF_CAMERAS"); } }
	}
}

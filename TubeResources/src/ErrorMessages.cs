/*
 * Looks up error texts by name in the embedded TubeResources.ErrorMessages resources, in the
 * current thread's UI culture.
 */
using System.Resources;

namespace TubeResources
{
	/// <summary>
	/// Error texts, kept in ErrorMessages.resx.
	/// </summary>
	public static class ErrorMessages
	{
		private static readonly ResourceManager resources = new ResourceManager("TubeResources.ErrorMessages", typeof(ErrorMessages).Assembly);

		public static string CAMERA_NOT_INITIALIZED { get { return resources.GetString("CAMERA_NOT_INITIALIZED"); } }
	}
}

/// <summary>
/// Holds a version string and its extension as internal compile-time constants that need no
/// instance.
/// </summary>
internal struct TubeScanVersionStruct
{
	internal const string TubeScanVersion = "6.0.19.88";


	internal const string TubeScanVersionExtension = "";
}

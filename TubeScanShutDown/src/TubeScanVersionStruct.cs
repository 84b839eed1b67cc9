/// <summary>
/// Holds the TubeScan version number and its extension as compile-time constants.
/// </summary>
internal struct TubeScanVersionStruct
{
    internal const string TubeScanVersion = "6.0.19.88";
    internal const string TubeScanVersionExtension = "";
}

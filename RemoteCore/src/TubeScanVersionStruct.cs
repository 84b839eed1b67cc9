/// <summary>
/// Compile-time constants holding this build's version string and its extension suffix.
/// </summary>
internal struct TubeScanVersionStruct
{
    internal const     string     TubeScanVersion                = "6.0.19.88";
    internal const     string     TubeScanVersionExtension       = "";
}

/// <summary>
/// Holds the program version and its extension as constants visible only inside this assembly.
/// </summary>
struct TubeScanVersionStruct
{
    internal const string TubeScanVersion = "6.0.19.88";
    internal const string TubeScanVersionExtension = "";
}

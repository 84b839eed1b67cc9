// TubeScanVersion
internal struct TubeScanVersionStruct
{
    /// <summary>
    /// A const, so referencing code embeds this value when it is compiled.
    /// </summary>
    internal const string TubeScanVersion = "6.0.19.88";
    internal const string TubeScanVersionExtension = "";
};

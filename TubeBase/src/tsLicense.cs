using TubeLog;

namespace TubeBase
{
    /// <summary>
    /// Answers of the licence installation. Only InterfaceInstalledProvider and
    /// NoInterfaceAvailable let the program start its cameras and threads.
    /// </summary>
    public enum LicenseInstallationCode
    {
        /// <summary>No valid licence was found: nothing is installed.</summary>
        NoValidLicense,
        InterfaceInstalledProvider,
        NoInterfaceAvailable,
    }

    /// <summary>
    /// The licence check of the program. The licence and its source (the maker's protection
    /// library) are not part of these sources and none can be made here, so the check refuses:
    /// whatever serial numbers, files, settings or date, no licence is installed.
    /// </summary>
    public static class tsLicense
    {
        /// <summary>
        /// Installs the licence for the cameras with these serial numbers (null when none is
        /// known); always answers NoValidLicense.
        /// </summary>
        public static LicenseInstallationCode InstallInterface(string[] aCameraSerialNumbers)
        {
            nqLog.LogWarning("No valid licence found for the camera serial numbers {0}.", aCameraSerialNumbers == null ? "(none)" : string.Join(", ", aCameraSerialNumbers));
            return LicenseInstallationCode.NoValidLicense;
        }
    }

    /// <summary>
    /// The features the installed licence enables. No licence is installed (see tsLicense), so
    /// every feature stays off and the licence names no system serial number.
    /// </summary>
    public static class tsProductionLicense
    {
        public static bool IsQLinkPress { get { return false; } }
        public static bool IsQLinkRewinder { get { return false; } }
        public static bool IsMultiMonitorSupportEnabled { get { return false; } }
        public static bool IsDistanceMonitoringEnabled { get { return false; } }
        public static bool IsDynamicRollmapEnabled { get { return false; } }
        public static bool LicenseFeatureWebMonitoring { get { return false; } }
        public static bool LicenseFeatureFineInspectionAndMaskEditor { get { return false; } }
        public static bool LicenseFeatureCoarseInspection { get { return false; } }
        public static bool LicenseFeaturePlacementQueueAndDefectQueueWindow { get { return false; } }
        public static bool LicenseFeatureJobManagement { get { return false; } }
        public static bool LicenseFeatureReportManagement { get { return false; } }
        public static bool LicenseFeatureQLink { get { return false; } }
        public static bool LicenseFeatureSpeedStrobe { get { return false; } }
        public static string LicenseSystemSN { get { return string.Empty; } }
    }
}

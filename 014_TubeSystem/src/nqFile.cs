namespace TubeSystem
{
    /// <summary>
    /// The program's file names.
    /// </summary>
    public static class nqFile
    {
        public const string ReferenceFileName = "Reference.bmp";
        public const string DefectFileName = "Defect.bmp";
        public const string LiveFileName = "Live.bmp";
        public const string MinRedFileName = "MinRed.bmp";
        public const string MinGreenFileName = "MinGreen.bmp";
        public const string MinBlueFileName = "MinBlue.bmp";
        public const string MaxRedFileName = "MaxRed.bmp";
        public const string MaxGreenFileName = "MaxGreen.bmp";
        public const string MaxBlueFileName = "MaxBlue.bmp";
        public const string MinCombinedFileName = "MinCombined.bmp";
        public const string MaxCombinedFileName = "MaxCombined.bmp";
        public const string HRInspectionFeatureMapFileName = "HRInspectionFeatureMap.bmp";

        /// <summary>
        /// The system types the calibration program offers, one "name;mm per pixel" line each.
        /// </summary>
        public const string TubeCalibrationIniFileName = "TubeCalibration.ini";

        /// <summary>
        /// One raw stripe stream per camera, {0} is the camera index from 0; the simulation camera
        /// reads the files the stream writer records under the same pattern.
        /// </summary>
        public const string OutputSimulationStreamFileNamePattern = "SimulationStream{0}.raw";
        public const string InputSimulationStreamFileNamePattern = OutputSimulationStreamFileNamePattern;

        /// <summary>
        /// Starts of the camera files in the config folder: the camera model, the camera mode and
        /// the serial number follow, as in "ueye_UI124xLE-C_Stripe_SC00000001.ini".
        /// </summary>
        public const string DefaultCameraIniFilenamePrefix = "ueye";
        public const string DefaultWhiteBalanceFilenamePrefix = "whtbal";

        public static string GetInspectionZonesFileName(bool aIsRunCoarseInspection, bool aIsRunFineInspection)
        {
            if (aIsRunCoarseInspection && !aIsRunFineInspection)
                return "InspectionZonesCoarse.bmp";
            if (aIsRunFineInspection && !aIsRunCoarseInspection)
                return "InspectionZonesFine.bmp";
            return "InspectionZones.bmp";
        }
    }
}

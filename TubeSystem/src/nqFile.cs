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
        public const string ReferenceImageSequenceFileName = "ReferenceImageSequence.bmp";
        public const string TraverseCameraReferenceImageFileName = "TraverseCameraReference.bmp";
        public const string TraverseCameraReferenceComputationFileName = "TraverseCameraReferenceComputation.txt";
        public const string TraverseCameraLiveImageFileName = "TraverseCameraLive.bmp";
        public const string TraversingCameraSyncLedsOffImageFileName = "TraversingCameraSyncLedsOff.bmp";
        public const string TraversingCameraSyncLedsOnImageFileName = "TraversingCameraSyncLedsOn.bmp";
        /// <summary>The user settings a job folder holds.</summary>
        public const string DefinitionUserSettingsFileName = "DefinitionUserSettings.xml";

        /// <summary>
        /// Lies in the config folder while the program runs: made at the start, deleted after a
        /// proper exit, so finding it at a start means the last run did not end properly.
        /// </summary>
        public const string SystemShutdownCookie = "SystemShutdown.cookie";

        /// <summary>The activity log of this run; the start adds its date and time to the name.</summary>
        public static string ActivityLogFileName = "ActivityLog.txt";

        /// <summary>Date and time as a file name part, sorting in time order.</summary>
        public const string CasualDateTimeFormat = "yyyyMMdd_HHmmss";

        /// <summary>
        /// The name with each character that a Windows file name cannot hold (control characters
        /// and &lt; &gt; : " / \ | ? *) replaced by aReplacement; null stays null.
        /// </summary>
        public static string MakeSafeFileName(string aName, char aReplacement)
        {
            if (aName == null)
                return null;
            char[] chars = aName.ToCharArray();
            for (int i = 0; i < chars.Length; i++)
            {
                if (chars[i] < ' ' || "<>:\"/\\|?*".IndexOf(chars[i]) >= 0)
                    chars[i] = aReplacement;
            }
            return new string(chars);
        }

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

using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

using TubeHardware;
using TubeLog;
using TubeStorage.Xml;
using TubeSystem;
using TubeSystem.CameraLiveStream;

namespace TubeBase
{
    /// <summary>
    /// The program's global data: the settings of the config folder, the state of production,
    /// the start parameters, the main memory and the camera thread.
    /// </summary>
    public static class GD
    {
        /// <summary>
        /// The files of a config folder: the settings (system settings inside), the cylinders and
        /// the traversing camera's calibration. A job folder holds its user settings in
        /// nqFile.DefinitionUserSettingsFileName.
        /// </summary>
        private const string SettingsFileName = "ini.xml";
        private const string CylinderSettingsFileName = "CylinderSettings.xml";
        private const string TraversingCameraCalibrationFileName = "TraversingCameraCalibration.xml";

        public static tsSettings Settings = new tsSettings();
        public static tsStartParams StartParams = new tsStartParams();
        public static tsProduction Production = new tsProduction();
        public static tsTCProduction TCProduction = new tsTCProduction();
        public static readonly tsSystemProvider SystemProvider = new tsSystemProvider();
        public static readonly tsStatistic Statistic = new tsStatistic();
        public static readonly tsStatisticFI StatisticFI = new tsStatisticFI();
        public static readonly tsDebug Debug = new tsDebug();
        public static readonly tsManagedMemory ManagedMemory = new tsManagedMemory();
        public static readonly nqCameraStreamWriter CameraStreamWriter = new nqCameraStreamWriter();

        /// <summary>
        /// The live view's window (set by the window itself; WPF, so held as an object here).
        /// </summary>
        public static object StrobeWindow;

        /// <summary>
        /// How many lines before its position a final stop is given, so the machine stops there.
        /// </summary>
        public static long DynStopDistance_Lines
        {
            get { return Settings.HoldBeforeStop_lines; }
        }

        /// <summary>
        /// Re-created by the camera initialisation when the cameras need more room.
        /// </summary>
        public static tsMemory Memory;

        /// <summary>
        /// The settings of the program's config folder are there from GD's first use on: the
        /// start reads their language, trace switches and stripe width before the main window
        /// loads them again.
        /// </summary>
        static GD()
        {
            ReInitFromDirectory(nqDirectory.pathRenlatixConfig, false, true, 0, false);
        }

        /// <summary>
        /// The config folder the settings came from, where they are saved; the program's config
        /// folder until one is loaded.
        /// </summary>
        private static string configDirectory;

        /// <summary>
        /// The camera thread of the running program, set by SetThreadClassObject.
        /// </summary>
        public static uEyeThreadClass Vision { get; private set; }

        /// <summary>
        /// The system settings are part of the settings, and are loaded with them.
        /// </summary>
        public static tsSystemSettings SystemSettings
        {
            get { return Settings.mSystemSettings; }
        }

        /// <summary>
        /// Dots per inch of the screen, horizontally and vertically.
        /// </summary>
        public static int SystemParametersDpiX
        {
            get { using (Graphics graphics = Graphics.FromHwnd(IntPtr.Zero)) return (int)Math.Round(graphics.DpiX); }
        }

        public static int SystemParametersDpiY
        {
            get { using (Graphics graphics = Graphics.FromHwnd(IntPtr.Zero)) return (int)Math.Round(graphics.DpiY); }
        }

        private static string ConfigDirectory
        {
            get { return configDirectory ?? nqDirectory.pathRenlatixConfig; }
        }

        /// <summary>
        /// Loads the settings of a folder. A job folder (it holds the user settings file) gives
        /// its user settings, the system settings stay those of the machine. Any other folder is
        /// a config folder: settings from its ini.xml, cylinders and calibration from their files,
        /// the defaults of what it lacks (written by the next save, which goes to this folder).
        /// Settings missing from a file keep their defaults. A file that cannot be read is logged
        /// when aLogToTextBufferIfErrorsInConfigFiles asks so, and the settings stay as they were.
        /// reInitCameraAndMemory makes the main memory anew when the settings need more room than
        /// it has (aDoPreAllocateCalibrationImageBuffers: with the LED calibration's images made
        /// at once); aMemoryImageBufferHeight is the least repeat height it holds.
        /// </summary>
        public static void ReInitFromDirectory(string aDirPath, bool reInitCameraAndMemory, bool aLogToTextBufferIfErrorsInConfigFiles, int aMemoryImageBufferHeight, bool aDoPreAllocateCalibrationImageBuffers)
        {
            try
            {
                string jobFile = Path.Combine(aDirPath, nqFile.DefinitionUserSettingsFileName);
                if (File.Exists(jobFile))
                {
                    tsSettings job = Load<tsSettings>(jobFile);
                    job.mSystemSettings = Settings.mSystemSettings;
                    Settings = job;
                }
                else
                {
                    tsSettings settings = Load<tsSettings>(Path.Combine(aDirPath, SettingsFileName));
                    settings.mSystemSettings.CylinderSettings = Load<nqCylinderSettings>(Path.Combine(aDirPath, CylinderSettingsFileName));
                    settings.mSystemSettings.TraversingCameraCalibrationSettings = Load<nqTraversingCameraCalibrationSettings>(Path.Combine(aDirPath, TraversingCameraCalibrationFileName));
                    Settings = settings;
                    configDirectory = aDirPath;
                }

            }
            catch (Exception ex) when (aLogToTextBufferIfErrorsInConfigFiles && LogLoadError(ex, aDirPath))
            {
                throw;
            }
            if (reInitCameraAndMemory)
                ReInitMemory(aMemoryImageBufferHeight, aDoPreAllocateCalibrationImageBuffers);
        }

        /// <summary>
        /// Main memory for the settings' cameras and longest repeat, made anew only when the one
        /// there is too small (or the traversing camera's images changed).
        /// </summary>
        private static void ReInitMemory(int aMinimumHeight, bool aDoPreAllocateCalibrationImageBuffers)
        {
            var camera = SystemSettings.TraversingCameraConfiguration.CameraImage;
            int height = Math.Max(Settings.MaxCameraRepeatHeight_lines, aMinimumHeight);
            int distance = Settings.TraversingCamera_MaxDistanceBetweenImages_StripeCameraLines;
            if (tsMemory.IsTooSmall(Memory, Settings.StripeWidthTotal, height, Settings.NumberOfStripeCamerasExpected, Settings.StripeWidthPerCamera,
                Settings.CameraSensorHeightOfStripeCameras, distance, Settings.NumberOfTubeScanImageBuffersForTraversingCamera, camera.ImageWidth, camera.ImageHeight))
            {
                AuxiliaryFunctions.Termination.SafeDispose(ref Memory);
                Memory = new tsMemory(Settings.StripeWidthTotal, height, Settings.NumberOfStripeCamerasExpected, Settings.StripeWidthPerCamera,
                    Settings.CameraSensorHeightOfStripeCameras, distance, Settings.NumberOfTubeScanImageBuffersForTraversingCamera, camera.ImageWidth, camera.ImageHeight);
            }
            if (aDoPreAllocateCalibrationImageBuffers)
                Memory.PreAllocateCalibrationImageBuffers();
        }

        /// <summary>
        /// Writes the settings (system settings inside, stamped with the program version and the
        /// time), the cylinders and the calibration to the config folder.
        /// </summary>
        public static void SaveSettings()
        {
            SaveAllSettings(null);
        }

        /// <summary>
        /// Writes every settings file into the folder (the config folder for none), as beside
        /// emergency-saved images.
        /// </summary>
        public static void SaveAllSettings(string aDirPath)
        {
            string folder = aDirPath ?? ConfigDirectory;
            SaveSettingsTo(folder);
            Write(SystemSettings.CylinderSettings, folder, CylinderSettingsFileName);
            Write(SystemSettings.TraversingCameraCalibrationSettings, folder, TraversingCameraCalibrationFileName);
        }

        /// <summary>
        /// The zone processing's pixel map goes beside the settings into the config folder.
        /// </summary>
        public static void SaveZonePixelMap()
        {
            Production.ZoneProcessing?.SaveZonePixelMap(ConfigDirectory);
        }

        public static void SaveCylinderSettings()
        {
            SaveBesideSettings(SystemSettings.CylinderSettings, CylinderSettingsFileName);
        }

        /// <summary>
        /// Reads the cylinders back from the config folder, dropping changes not saved.
        /// </summary>
        public static void LoadCylinderSettings()
        {
            SystemSettings.CylinderSettings = Load<nqCylinderSettings>(Path.Combine(ConfigDirectory, CylinderSettingsFileName));
        }

        public static void SaveTCCalibrationSettings()
        {
            SaveBesideSettings(SystemSettings.TraversingCameraCalibrationSettings, TraversingCameraCalibrationFileName);
        }

        /// <summary>
        /// Writes the user settings, the zone pixel map and the reference image (its repeats with
        /// the invisible lines before and after them, as loading a job reads it) into the job's
        /// folder below the jobs folder.
        /// </summary>
        public static void SaveJob(string aJobName)
        {
            string folder = Path.Combine(nqDirectory.pathJobs, aJobName);
            Settings.Version = nqTubeScanVersion.TubeScanAssemblyVersion;
            Write(Settings.CopyWithoutSystemSettings(), folder, nqFile.DefinitionUserSettingsFileName);
            Production.ZoneProcessing?.SaveZonePixelMap(folder);
            int extra = Production.NumberOfInvisibleExtraLinesBeforeAndAfterRepeat;
            if (Memory != null && Production.ReferenceImagePresent)
                TubeSystem.nqUtilities.SaveBuffer(Memory.mReference, folder, nqFile.ReferenceFileName, -extra, SystemSettings.RepeatsInReferenceImage * Memory.mReference.RowsInUse + extra);
        }

        /// <summary>
        /// A repeat count as the counters show it: the count, or the length of web it stands for
        /// in metres or feet.
        /// </summary>
        public static string RepeatCounterToText(int aRepeats)
        {
            if (!Settings.ShowLengthInsteadOfRepeatCount)
                return aRepeats.ToString();
            double metres = aRepeats * Settings.PhysicalRepeatHeight_mm / 1000.0;
            return SystemSettings.bMetric
                ? string.Format("{0:0.0} m", metres)
                : string.Format("{0:0.0} ft", AuxiliaryFunctions.Convert.Length.From_m_To_ft(metres));
        }

        /// <summary>
        /// Runs the method on the control's thread and returns its result.
        /// </summary>
        public static object MethInvoke(Control aControl, Delegate aMethod)
        {
            return aControl.InvokeRequired ? aControl.Invoke(aMethod) : aMethod.DynamicInvoke();
        }

        public static void SetThreadClassObject(uEyeThreadClass threadClassObject)
        {
            Vision = threadClassObject;
        }

        private static T Load<T>(string aFileName) where T : new()
        {
            return File.Exists(aFileName) ? CustomXmlDeserializer.DeserializeTypeFile<T>(aFileName) : new T();
        }

        private static void SaveSettingsTo(string aFolder)
        {
            Settings.Version = nqTubeScanVersion.TubeScanAssemblyVersion;
            SystemSettings.SaveTicks = DateTime.UtcNow.Ticks;
            Write(Settings, aFolder, SettingsFileName);
        }

        /// <summary>
        /// A file beside ini.xml in the config folder; ini.xml is written too when it is missing,
        /// as a config folder with other settings files but no ini.xml fails the next start.
        /// </summary>
        private static void SaveBesideSettings(object aSettings, string aFileName)
        {
            if (!File.Exists(Path.Combine(ConfigDirectory, SettingsFileName)))
                SaveSettings();
            Write(aSettings, ConfigDirectory, aFileName);
        }

        private static void Write(object aSettings, string aFolder, string aFileName)
        {
            CustomXmlSerializer.SerializeToFile(aSettings, Path.Combine(aFolder, aFileName), CustomXmlSerializer.EncodingEnum.Utf8,
                "TubeScan", nqTubeScanVersion.TubeScanAssemblyVersion, FileOptions.WriteThrough);
        }

        private static bool LogLoadError(Exception ex, string aDirPath)
        {
            nqLog.LogException(ex, "The settings of " + aDirPath + " can't be read.");
            return false;
        }
    }
}

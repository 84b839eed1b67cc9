using System;
using System.Drawing;
using System.IO;

using TubeHardware;
using TubeStorage.Xml;

namespace TubeBase
{
    /// <summary>
    /// The program's global data: the settings of the config folder, the state of production,
    /// the start parameters, the main memory and the camera thread.
    /// </summary>
    public static class GD
    {
        /// <summary>
        /// The settings file of a config folder.
        /// </summary>
        private const string SettingsFileName = "ini.xml";

        public static tsSettings Settings = new tsSettings();
        public static tsProduction Production = new tsProduction();
        public static tsTCProduction TCProduction = new tsTCProduction();
        public static tsStartParams StartParams = new tsStartParams();

        /// <summary>
        /// Re-created by the camera initialisation when the cameras need more room.
        /// </summary>
        public static tsMemory Memory;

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
        public static double SystemParametersDpiX
        {
            get { using (Graphics graphics = Graphics.FromHwnd(IntPtr.Zero)) return graphics.DpiX; }
        }

        public static double SystemParametersDpiY
        {
            get { using (Graphics graphics = Graphics.FromHwnd(IntPtr.Zero)) return graphics.DpiY; }
        }

        /// <summary>
        /// Loads the settings of the folder from its ini.xml; without that file the settings are
        /// the defaults. Settings missing from the file keep their defaults.
        /// </summary>
        public static void ReInitFromDirectory(string aDirPath, bool reInitCameraAndMemory, bool aLogToTextBufferIfErrorsInConfigFiles, int aMemoryImageBufferHeight, bool aDoPreAllocateCalibrationImageBuffers)
        {
            string fileName = Path.Combine(aDirPath, SettingsFileName);
            Settings = File.Exists(fileName) ? CustomXmlDeserializer.DeserializeTypeFile<tsSettings>(fileName) : new tsSettings();
        }

        public static void SetThreadClassObject(uEyeThreadClass threadClassObject)
        {
            Vision = threadClassObject;
        }
    }
}

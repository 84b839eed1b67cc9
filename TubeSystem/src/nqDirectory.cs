using System;
using System.IO;
using Microsoft.Win32;

namespace TubeSystem
{
    /// <summary>
    /// The program's folders: the path* members are full paths below BasePath, the Path* members
    /// are folder names relative to a root such as BasePath.
    /// </summary>
    public static class nqDirectory
    {
        /// <summary>The base folder as the program starts with it; the /path option sets it.</summary>
        public static string BasePath_initial = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TubeScan");

        /// <summary>
        /// Set by /ReadBasePathFromRegistry: the base folder is then the BasePath value of the
        /// registry key RegistryKeyName, where it holds one, else BasePath_initial.
        /// </summary>
        public static bool ReadBasePathFromRegistry;
        public const string RegistryKeyName = @"HKEY_LOCAL_MACHINE\SOFTWARE\TubeScan";

        public static string BasePath
        {
            get
            {
                string registryPath = ReadBasePathFromRegistry ? Registry.GetValue(RegistryKeyName, "BasePath", null) as string : null;
                return string.IsNullOrEmpty(registryPath) ? BasePath_initial : registryPath;
            }
            set { BasePath_initial = value; }
        }

        private static string configPath;

        public static string pathDebug { get { return Path.Combine(BasePath, "Debug"); } }
        /// <summary>The config folder: Config below BasePath, unless /configpath named another.</summary>
        public static string pathRenlatixConfig { get { return configPath ?? Path.Combine(BasePath, "Config"); } }
        /// <summary>The config folder under the name the camera code and the start use; setting it moves the folder for both names.</summary>
        public static string pathNycamConfig { get { return pathRenlatixConfig; } set { configPath = value; } }
        public static string pathConfigArchive { get { return Path.Combine(BasePath, "ConfigArchive"); } }
        public static string pathJobs { get { return Path.Combine(BasePath, "Jobs"); } }
        /// <summary>The job folder of the settings that belong to no job.</summary>
        public static string pathNoJobInJobs { get { return Path.Combine(pathJobs, "NoJob"); } }
        public static string pathReports { get { return Path.Combine(BasePath, "Reports"); } }
        public static string pathLog { get { return Path.Combine(BasePath, "Log"); } }
        public static string pathSnapshot { get { return Path.Combine(BasePath, "Snapshot"); } }
        /// <summary>Simulation jobs and the camera streams the simulation reads.</summary>
        public static string pathInputSim { get { return Path.Combine(BasePath, "SimulationInput"); } }
        /// <summary>Where /createsim records the camera streams.</summary>
        public static string pathOutputSim { get { return Path.Combine(BasePath, "SimulationOutput"); } }

        public static readonly string PathOrders = "Orders";
        public static readonly string PathProcessData = "ProcessData";
        public static readonly string PathMailQueueInput = Path.Combine("MailQueue", "Input");
        public static readonly string PathMailQueueSealed = Path.Combine("MailQueue", "Sealed");
        public static readonly string PathMailQueueSkipped = Path.Combine("MailQueue", "Skipped");
        public static readonly string PathMailQueueDeleted = Path.Combine("MailQueue", "Deleted");
        public static readonly string PathMailQueueProduction = Path.Combine("MailQueue", "Production");
    }
}

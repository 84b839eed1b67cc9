using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using TubeLog;
using TubeSystem;

namespace TubeBase
{
    /// <summary>
    /// Whether the config folder's files were written by this version of the program or need
    /// the upgrade program (TubeUpdate.exe) first.
    /// </summary>
    public static class nqSystemUpdate
    {
        /// <summary>
        /// Lies in the config folder; the Version element under its root names the program
        /// version that wrote the folder's files, as "6.0.19.88".
        /// </summary>
        public const string IniFileName = "ini.xml";

        /// <summary>
        /// nusNo for a folder of this version (or a newer one) and for a new folder without XML
        /// files (defaults are written); nusYes | ConfigurationFilesAreNotCurrent, with the
        /// before_* flags that apply, for an older one; Error when ini.xml is missing beside other
        /// XML files, cannot be read, or names no version.
        /// </summary>
        public static SystemUpgradeState GetUpgradeState()
        {
            string folder = nqDirectory.pathRenlatixConfig;
            string iniFile = Path.Combine(folder, IniFileName);
            if (!File.Exists(iniFile))
                return Directory.Exists(folder) && Directory.EnumerateFiles(folder, "*.xml").Any() ? SystemUpgradeState.Error : SystemUpgradeState.nusNo;

            Version written;
            try
            {
                written = new Version(XDocument.Load(iniFile).Root.Element("Version").Value.Trim());
            }
            catch (Exception ex)
            {
                nqLog.LogException(ex, "The version of the config files can't be read from " + iniFile);
                return SystemUpgradeState.Error;
            }

            Version current = new Version(nqTubeScanVersion.TubeScanAssemblyVersion);
            if (written >= current)
                return SystemUpgradeState.nusNo;
            SystemUpgradeState state = SystemUpgradeState.nusYes | SystemUpgradeState.ConfigurationFilesAreNotCurrent;
            if (written < new Version(5, 5, 0))
                state |= SystemUpgradeState.before_5_5_0;
            if (written < new Version(4, 20, 0))
                state |= SystemUpgradeState.before_4_20_0;
            return state;
        }
    }
}

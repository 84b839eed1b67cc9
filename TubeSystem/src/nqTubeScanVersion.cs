using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace TubeSystem
{
    /// <summary>
    /// The program version as compiled into the build, and the versions of the camera libraries
    /// loaded into this process.
    /// </summary>
    public static class nqTubeScanVersion
    {
        public static string TubeScanAssemblyVersion
        {
            get { return TubeScanVersionStruct.TubeScanVersion + TubeScanVersionStruct.TubeScanVersionExtension; }
        }

        /// <summary>The version shown to the user and logged at the start.</summary>
        public static string TubeScanVersion
        {
            get { return TubeScanAssemblyVersion; }
        }

        /// <summary>
        /// The cameras of this version stamp every image with their own clock, so the camera
        /// thread can tell missed triggers from the spacing of the stamps.
        /// </summary>
        public static bool HasHardwareCameraTimer
        {
            get { return true; }
        }

        /// <summary>Version of the camera maker's API library (ueye_api*) loaded here; empty while none is.</summary>
        public static string IdsDllVersionString
        {
            get
            {
                ProcessModule api = IdsModules().FirstOrDefault(m => m.ModuleName.StartsWith("ueye_api", StringComparison.OrdinalIgnoreCase));
                return api == null ? string.Empty : VersionOf(api);
            }
        }

        /// <summary>The versions of the loaded camera driver libraries (ueye_*) that differ from the API library's, comma separated.</summary>
        public static string VersionMismatchCameraDrivers
        {
            get
            {
                string apiVersion = IdsDllVersionString;
                return string.Join(", ", IdsModules().Select(VersionOf).Where(v => v != apiVersion).Distinct());
            }
        }

        public static bool HasVersionMismatch
        {
            get { return VersionMismatchCameraDrivers.Length > 0; }
        }

        private static IEnumerable<ProcessModule> IdsModules()
        {
            return Process.GetCurrentProcess().Modules.Cast<ProcessModule>()
                .Where(m => m.ModuleName.StartsWith("ueye_", StringComparison.OrdinalIgnoreCase)).ToList();
        }

        private static string VersionOf(ProcessModule aModule)
        {
            FileVersionInfo info = aModule.FileVersionInfo;
            return string.Format("{0}.{1}.{2}", info.FileMajorPart, info.FileMinorPart, info.FileBuildPart);
        }
    }
}

using System;
using System.IO;

namespace TubeSystem
{
    /// <summary>
    /// The program's folders: the path* members are full paths below BasePath, the Path* members
    /// are folder names relative to a root such as BasePath.
    /// </summary>
    public static class nqDirectory
    {
        public static string BasePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TubeScan");

        public static string pathDebug { get { return Path.Combine(BasePath, "Debug"); } }
        public static string pathRenlatixConfig { get { return Path.Combine(BasePath, "Config"); } }
        /// <summary>The config folder under the name the camera code uses.</summary>
        public static string pathNycamConfig { get { return pathRenlatixConfig; } }
        public static string pathJobs { get { return Path.Combine(BasePath, "Jobs"); } }

        public static readonly string PathMailQueueSealed = Path.Combine("MailQueue", "Sealed");
        public static readonly string PathMailQueueDeleted = Path.Combine("MailQueue", "Deleted");
    }
}

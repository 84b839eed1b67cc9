using TubeBase;

[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Tests")]

namespace TubeScan
{
    /// <summary>
    /// provides access to the configured settings of the cameras used by the ScanSystem
    /// </summary>
    internal class CameraSettings : TubeContracts.Hardware.ICameraSettings
    {
        #region Private Fields (1) 

        /// <summary>
        /// Created lazily on first access by Instance; the getter has no locking, so two threads
        /// reaching it together could each build an instance.
        /// </summary>
        private static CameraSettings instance;

        #endregion Private Fields 

        #region Public Properties (2) 

        /// <summary>
        /// Accesses an instance of this class.
        /// </summary>
        public static CameraSettings Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new CameraSettings();
                }
                return instance;
            }
        }

        /// <summary>
        /// indicator of whether surface inspection is enabled
        /// </summary>
        public bool IsInspectionEnabled
        {
            // Read live on every call, so a change to the production setting shows up without
            // recreating this singleton.
            get { return GD.Production.InspectionEnabled; }
        }

        #endregion Public Properties 

        #region Private Constructors (1) 

        /// <summary>
        /// Initializes a new instance of the CameraSettings class.
        /// </summary>
        private CameraSettings()
        {
        } 

        #endregion Private Constructors 
    }
}

namespace TubeBase
{
    /// <summary>
    /// How the program was started: the values of its command-line options (simulation instead
    /// of cameras and its input, language, server, workflow).
    /// </summary>
    public class tsStartParams
    {
        public bool UseSimulation;
        public bool UseSimulationMenu;
        public bool ForceUseRealTraversingCameraDuringSimulation;
        public bool TcGuiSimulation;
        /// <summary>
        /// Simulated sync LEDs at the left or the right of the first stripe camera's image.
        /// </summary>
        public bool TcLedSimulationLeft;
        public bool TcLedSimulationRight;
        public int InputSimulationDelayMS;
        public int InputSimulationPixelWidth;
        /// <summary>
        /// Stream files a simulated camera reads; none means real cameras.
        /// </summary>
        public string InputSimulationStreamFileNamePattern;
        /// <summary>
        /// /l: or /ls: (which saves it as the system's language); none takes the system's.
        /// </summary>
        public nqLanguage? CurrentLanguage;
        public bool langSave;
        public nqServerMode ServerMode;
        public bool UseWorkflow;
        public bool QlinkClient;
        public bool SaveZoneEditingDebugImageFiles;

        public bool IsUseRealCameras
        {
            get { return !UseSimulation; }
        }
    }
}

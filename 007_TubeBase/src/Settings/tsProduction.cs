namespace TubeBase
{
    /// <summary>
    /// The state of production with the stripe cameras.
    /// </summary>
    public class tsProduction
    {
        /// <summary>
        /// The stripe cameras are triggered by software instead of the encoder.
        /// </summary>
        public bool SoftwareTriggerForStripeCamerasEnabled;
    }

    /// <summary>
    /// The state of production with the traversing camera.
    /// </summary>
    public class tsTCProduction
    {
        public bool SoftwareTriggerEnabled;
    }

    /// <summary>
    /// How the program was started (simulation instead of cameras, and its input).
    /// </summary>
    public class tsStartParams
    {
        public bool UseSimulation;
        public bool ForceUseRealTraversingCameraDuringSimulation;
        public bool TcGuiSimulation;
        public int InputSimulationDelayMS;
        public int InputSimulationPixelWidth;
        /// <summary>
        /// Stream files a simulated camera reads; none means real cameras.
        /// </summary>
        public string InputSimulationStreamFileNamePattern;
    }
}

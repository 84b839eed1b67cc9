namespace TubeSystem.StateManager.Production
{
    /// <summary>
    /// Production states.
    /// </summary>
    public static class ProductionStates
    {
        #region Fields

        /// <summary>
        /// One shared instance per state, so states can be compared by reference.
        /// </summary>
        private static ProductionStateMakeReady _makeReady;
        private static ProductionStateInProduction _inProduction;
        private static ProductionStateNoWorkflow _noWorkflow;

        #endregion Fields

        #region Constructor

        /// <summary>
        /// Initializes the <see cref="ProductionStates"/> class.
        /// </summary>
        static ProductionStates()
        {
            // create state instances
            _makeReady = new ProductionStateMakeReady("MakeReady");
            // All instances are created before any link is set, because setNextState needs its
            // target to exist.
            _inProduction = new ProductionStateInProduction("InProduction");
            _noWorkflow = new ProductionStateNoWorkflow("NoWorkflow");

            // set next states
            _noWorkflow.setNextState(_makeReady);
            // Chain: NoWorkflow to MakeReady to InProduction and back to MakeReady, a loop that
            // does not leave NoWorkflow again.
            _makeReady.setNextState(_inProduction);
            _inProduction.setNextState(_makeReady);
        }

        #endregion Constructor

        #region Properties

        /// <summary>
        /// Gets the No workflow state.
        /// </summary>
        public static ProductionStateNoWorkflow NoWorkflow
        {
            // Returns the same instance on every call.
            get
            {
                return _noWorkflow;
            }
        }

        /// <summary>
        /// Gets the Make ready state.
        /// </summary>
        public static ProductionStateMakeReady MakeReady
        {
            get
            {
                return _makeReady;
            }
        }

        /// <summary>
        /// Gets the In production state.
        /// </summary>
        public static ProductionStateInProduction InProduction
        {
            get
            {
                return _inProduction;
            }
        }

        #endregion Properties
    }
}
